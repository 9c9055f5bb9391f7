/*
 * Exercises the homework page in both forms against the stub server. A teacher sees only the
 * chosen class and subject, sends new homework and triggers one push to the class topic. Pupils of
 * the class see all of its subjects. A failed send keeps the typed text and stores nothing.
 */
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class HomeWorkTests
    {
        [Fact]
        public void TeacherSendsHomeworkThatPupilsOfTheClassSee()
        {
            Fresh();
            School();
            // Two rows for class c1 in different subjects. The teacher's chosen subject should
            // list only the sb1 row, while a pupil of c1 sees both and the new one.
            Sql("INSERT INTO hw (sid, cid, subjid, value, datetime) VALUES ('s1', 'c1', 'sb1', 'تمارين الصفحة 10', '2026-12-01 09:00:00'), ('s1', 'c1', 'sb2', 'إنشاء', '2026-12-01 09:00:00')");
            var app = LoggedIn(1, "s1", "tpass");
            // The answer queued for the class and subject choice that opens the page for c1 and
            // sb1.
            Answer("الرياضيات | الأول أ");
            TapMenu(app, "الواجبات");
            Until(() => Shown(app) is HomeWork page && Named<StackLayout>(page, "Content").IsVisible, "the class's homework");
            var page = Shown(app);
            Assert.Equal(new[] { "تمارين الصفحة 10" }, Screen.Visible<ChatBubble>(page).Select(b => b.mes));

            // The empty click and the blank "  " click must send nothing. The count of three rows
            // and the single push below confirm this.
            Click(Named<Button>(page, "Send"));
            Named<EditorGrows>(page, "SendEditorGrows").Text = "  ";
            Click(Named<Button>(page, "Send"));
            // Quotes and a backslash check that the text is stored exactly as typed through the
            // bound insert.
            var text = "حل المسألة 'أ' و C:\\دفتر";
            Named<EditorGrows>(page, "SendEditorGrows").Text = text;
            Click(Named<Button>(page, "Send"));
            Until(() => Rows("SELECT * FROM fcm_messages").Count == 1, "the push");
            Assert.Equal(text, Rows("SELECT value FROM hw WHERE sid = 's1' AND cid = 'c1' AND subjid = 'sb1' ORDER BY id DESC").First()["value"]);
            Assert.Equal(3, Rows("SELECT * FROM hw").Count);
            var push = Rows("SELECT targets, body FROM fcm_messages").Single();
            Assert.Equal("/topics/class_s1_c1", push["targets"]);
            Assert.Equal("واجب - الرياضيات", push["body"]);
            Until(() => Named<EditorGrows>(page, "SendEditorGrows").Text == "", "the box emptied");
            // The new homework is shown above the older row without a reload.
            Assert.Equal(new[] { text, "تمارين الصفحة 10" }, Screen.Visible<ChatBubble>(page).Select(b => b.mes));

            app = LoggedIn(2, "s1", "ppass");
            TapMenu(app, "الواجبات");
            page = Shown(app);
            Assert.False(Named<Frame>(page, "SendLayout").IsVisible);
            var bubbles = Screen.Visible<ChatBubble>(page).ToList();
            Assert.Equal(3, bubbles.Count);
            // The pupil's bubble ends with the subject's name, taken from the pupil's subject
            // setting.
            Assert.EndsWith("| الرياضيات", bubbles.Single(b => b.mes == text).mdate);

            // Going by the assertions, this pupil's class has no homework, so NotFound shows.
            app = LoggedIn(2, "s1", "ppass3");
            TapMenu(app, "الواجبات");
            Assert.Empty(Screen.Visible<ChatBubble>(Shown(app)));
            Assert.True(Named<StackLayout>(Shown(app), "NotFound").IsVisible);
        }

        [Fact]
        public void FailedSendKeepsTheText()
        {
            Fresh();
            School();
            var app = LoggedIn(1, "s1", "tpass");
            Answer("الرياضيات | الأول أ");
            TapMenu(app, "الواجبات");
            Until(() => Shown(app) is HomeWork page && Named<StackLayout>(page, "Content").IsVisible, "the homework page");
            // The server is made unreachable only after the page has loaded, so only the insert
            // fails.
            System.Environment.SetEnvironmentVariable("SCHOOL_SERVER", Unreachable);
            Named<EditorGrows>(Shown(app), "SendEditorGrows").Text = "واجب";
            Click(Named<Button>(Shown(app), "Send"));
            Until(() => Said("فشل الإرسال"), "the failure");
            Assert.Equal("واجب", Named<EditorGrows>(Shown(app), "SendEditorGrows").Text);
            Assert.Empty(Rows("SELECT * FROM hw"));
        }
    }
}
