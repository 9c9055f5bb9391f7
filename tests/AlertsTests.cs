/*
 * Drives the alerts page through the app against the stub server. One test has the principal send
 * an alert with a photo. The other checks paging of ten alerts per scroll step, newest first,
 * deletion with confirmation, and that a pupil gets no send box. Each test starts with Fresh and
 * School before any login.
 */
using System;
using System.IO;
using System.Linq;
using DeviceStubs;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class AlertsTests
    {
        [Fact]
        public void PrincipalSendsAnAlertWithAPhoto()
        {
            Fresh();
            School();
            var gallery = Directory.CreateTempSubdirectory("gallery").FullName;
            // old.jpg is dated a day back, so new.jpg is the newest file. The test expects the
            // pick to yield new.jpg's bytes { 1, 2, 3 }.
            File.WriteAllBytes(Path.Combine(gallery, "old.jpg"), new byte[] { 1 });
            File.WriteAllBytes(Path.Combine(gallery, "new.jpg"), new byte[] { 1, 2, 3 });
            File.SetLastWriteTimeUtc(Path.Combine(gallery, "old.jpg"), DateTime.UtcNow.AddDays(-1));
            Environment.SetEnvironmentVariable("GALLERY_FOLDER", gallery);
            var app = LoggedIn(0, "s1", "mpass");
            Until(() => Shown(app) is Alerts, "the alerts");
            var alerts = Shown(app);
            // Right after login no alerts are stored yet, so the cached list is an empty JSON
            // array.
            Assert.Equal("[]", Settings.GetSetting("alerts"));
            var images = Named<ImageList>(alerts, "ImageList");

            // With no image added yet, the strip's only visible button is the add button.
            Click(Screen.Visible<Button>(images).Single());
            Until(() => images.ImageByteList.Count == 1, "the photo");
            Assert.Equal(new byte[] { 1, 2, 3 }, images.ImageByteList[0]);
            Named<EditorGrows>(alerts, "SendEditorGrows").Text = "اجتماع أولياء الأمور";
            Click(Named<Button>(alerts, "Send"));

            // Storing the alert and pushing it happen separately, so the test waits for both rows.
            Until(() => Rows("SELECT * FROM alerts").Count == 1 && Rows("SELECT * FROM fcm_messages").Count == 1, "the alert stored and pushed");
            var stored = Rows("SELECT alert, imgs FROM alerts").Single();
            Assert.Equal("اجتماع أولياء الأمور", stored["alert"]);
            // The imgs column holds the name under which the upload was saved in tmp_images, and
            // that file must hold the photo's bytes.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Data, "tmp_images", (string)stored["imgs"])));
            var push = Rows("SELECT targets, body FROM fcm_messages").Single();
            // Alerts go to the school-wide topic for sid s1, not to a class topic.
            Assert.Equal("/topics/school_s1", push["targets"]);
            Assert.Equal("تنبيه عام", push["body"]);
            Until(() => images.ImageByteList.Count == 0, "the box emptied");
            var first = (ChatBubble)Named<StackLayout>(alerts, "AlertsListListView").Children[0];
            Assert.Equal("اجتماع أولياء الأمور", first.mes);
            Assert.True(first.ShowImages);
            Assert.Equal("", Named<EditorGrows>(alerts, "SendEditorGrows").Text);

            // A single tap on the bubble must open nothing: the same page stays shown and no
            // dialog appears.
            Tap(first.FindByName<StackLayout>("MainStck"));
            Platform.Pump(TimeSpan.FromMilliseconds(200));
            Assert.Same(alerts, Shown(app));
            Assert.Empty(Platform.Shown);
            TapMenu(app, "التنبيهات العامة");
            // Reopening through the menu builds a new Alerts page. The alert must come back from
            // storage, with its shown time within the last five minutes of the local clock.
            Until(() => Shown(app) is Alerts again && again != alerts, "the alerts opened again");
            var reopened = Named<StackLayout>(Shown(app), "AlertsListListView").Children.Cast<ChatBubble>();
            Assert.Equal("اجتماع أولياء الأمور", reopened.Single().mes);
            var shownTime = DateTime.ParseExact(reopened.Single().mdate, "dd/MM/yyyy HH:mm", null);
            Assert.InRange(shownTime, DateTime.Now.AddMinutes(-5), DateTime.Now);
        }

        [Fact]
        public void TenAtATimeNewestFirstAndDoubleTapDeletes()
        {
            Fresh();
            School();
            for (int i = 1; i <= 25; i++)
                Sql("INSERT INTO alerts (sid, alert, datetime) VALUES ('s1', @0, @1)", "تنبيه " + i, new DateTime(2026, 1, 1).AddDays(i));
            var app = LoggedIn(0, "s1", "mpass");
            Until(() => Shown(app) is Alerts, "the alerts");
            var alerts = Shown(app);
            var list = Named<StackLayout>(alerts, "AlertsListListView");
            // The first load shows ten: 25 down to 16, which is Range(16, 10) reversed.
            Assert.Equal(Enumerable.Range(16, 10).Reverse().Select(i => "تنبيه " + i), list.Children.Cast<ChatBubble>().Select(b => b.mes));

            var scroll = (IScrollViewController)Named<ScrollView>(alerts, "AlertsScrollView");
            // Scrolling loads the next ten, so there are 20 children and the last, at index 19, is
            // 25 - 19 = 6. The second scroll loads the remaining five.
            scroll.SetScrolledPosition(0, 500);
            Assert.Equal(20, list.Children.Count);
            Assert.Equal("تنبيه 6", ((ChatBubble)list.Children[19]).mes);
            scroll.SetScrolledPosition(0, 1000);
            Assert.Equal(25, list.Children.Count);

            var bubble = (ChatBubble)list.Children[0];
            // The confirmation is answered yes in advance. The deleted alert must then vanish from
            // the view, the database and the cached alerts setting.
            Answer("حذف", true);
            Tap(bubble.FindByName<StackLayout>("MainStck"));
            Until(() => !bubble.IsVisible, "the alert deleted");
            Assert.Equal(24, Rows("SELECT * FROM alerts").Count);
            Assert.Empty(Rows("SELECT * FROM alerts WHERE alert = 'تنبيه 25'"));
            Assert.DoesNotContain("تنبيه 25", Settings.GetSetting("alerts"));
            Assert.Contains(Platform.Shown, d => d.Message == "هل أنت متأكد من الحذف؟");
            Named<EditorGrows>(alerts, "SendEditorGrows").Text = "عطلة";
            Click(Named<Button>(alerts, "Send"));
            Until(() => Named<EditorGrows>(alerts, "SendEditorGrows").Text == "", "the alert sent");
            TapMenu(app, "التنبيهات العامة");
            Until(() => Shown(app) is Alerts again && again != alerts, "the alerts opened again");
            // After the delete and a new send, a reopened page shows the new alert above 24, and
            // 25 is gone.
            Assert.Equal(new[] { "عطلة", "تنبيه 24" }, Named<StackLayout>(Shown(app), "AlertsListListView").Children.Cast<ChatBubble>().Take(2).Select(b => b.mes));

            app = LoggedIn(2, "s1", "ppass");
            Until(() => Shown(app) is Alerts, "the pupil's alerts");
            // A pupil (type 2) also lands on the alerts page but gets no send box.
            Assert.False(Named<Frame>(Shown(app), "SendLayout").IsVisible);
        }
    }
}
