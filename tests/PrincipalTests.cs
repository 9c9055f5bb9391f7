/*
 * Drives the principal's screens end to end on a seeded school: marking, saving and sending
 * absences, and the messaging list and conversation. Each test starts from Fresh and School and
 * logs in with login type 0. It then works the pages through the Stage helpers, staging prompt
 * answers before the tap that asks them and polling with Until for work that ends asynchronously.
 * Results are checked in local settings, in the updates, chat and fcm_messages rows, and in the
 * recorded pushes.
 */
using System;
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class PrincipalTests
    {
        /// <summary>
        /// Finds the visible row of the named pupil and clicks its button; Single fails the test if
        /// the name is missing or repeated. One press gives غائب and two give مجاز, as the values
        /// asserted below show.
        /// </summary>
        static void Press(Page page, string pupil) =>
            Click(Screen.Visible<AbsenceItem>(page).Single(i => i.pname == pupil).FindByName<Button>("AbsButton"));

        [Fact]
        public void AbsencesSavedAndSentForAClassAndForAll()
        {
            Fresh();
            School();
            var app = LoggedIn(0, "s1", "mpass");
            // Formatted the way the absence keys use the date, so abs@c2@ plus this text matches
            // what saving writes.
            var date = DateTime.Today.ToString("dd/MM/yyyy");
            Answer("الأول ب");
            TapMenu(app, "الغيابات");
            Until(() => Shown(app) is Absence, "class c2");
            Press(Shown(app), "زيد");
            Click(Shown(app).ToolbarItems.Single(t => t.Text == "حفظ"));
            Until(() => Said("تم الحفظ"), "saved");
            // Saving writes a local setting keyed by class and date; pupil 3, pressed once, is
            // stored as @3|غائب@.
            Assert.Equal("@3|غائب@", Settings.GetSetting("abs@c2@" + date));

            Answer("الأول أ");
            TapMenu(app, "الغيابات");
            Until(() => Shown(app) is Absence absence && absence.Title == "الأول أ", "class c1");
            var page = Shown(app);
            // Rows are listed by name, not by pupil id: علي is pupil 2 and كريم is pupil 1.
            Assert.Equal(new[] { "علي", "كريم" }, Screen.Visible<AbsenceItem>(page).Select(i => i.pname));
            Press(page, "كريم");
            // كريم is pressed once and علي twice, giving pupil 1 غائب and pupil 2 مجاز in the sent
            // value and in the two push texts.
            Press(page, "علي");
            Press(page, "علي");
            Answer("هذه الشعبة فقط");
            Click(page.ToolbarItems.Single(t => t.Text == "إرسال"));
            // Sending for this class writes one updates row and pushes to each of the two pupils'
            // tokens, hence a count of two.
            Until(() => Rows("SELECT * FROM fcm_messages").Count == 2, "two pushes");
            var sent = Rows("SELECT title, value FROM updates WHERE ukey = @0", "abs@c1@" + date).Single();
            Assert.Equal("غيابات - الأول أ - " + date, sent["title"]);
            Assert.Equal("@1|غائب@@2|مجاز@", sent["value"]);
            Assert.Equal("tok-ali: الطالب مجاز لهذا اليوم / tok-karim: الطالب غائب لهذا اليوم", Pushes());

            // Pupil 3 gets a token and the queue is emptied, so the next send shows which pupils
            // are pushed when sending for all classes.
            Sql("UPDATE pupils SET token = 'tok-zaid' WHERE id = 3");
            Sql("TRUNCATE TABLE fcm_messages");
            Answer("جميع الشعب");
            Click(page.ToolbarItems.Single(t => t.Text == "إرسال"));
            Until(() => Said("تم الإرسال") && Rows("SELECT * FROM fcm_messages").Count == 2, "sent for all classes");
            var all = Rows("SELECT value FROM updates WHERE ukey = @0", "abs@all@" + date).Single();
            // The abs@all@ value gathers the marks of both classes, yet the expected pushes stay
            // those of the two c1 pupils.
            Assert.Contains("@3|غائب@", (string)all["value"]);
            Assert.Contains("@1|غائب@", (string)all["value"]);
            Assert.Equal("tok-ali: الطالب مجاز لهذا اليوم / tok-karim: الطالب غائب لهذا اليوم", Pushes());
        }

        [Fact]
        public void MessagingListSearchAndSend()
        {
            Fresh();
            School();
            // Two chats are seeded: one from A to pupil 2 on the first day, and one from pupil 1
            // to A a day later.
            Sql("INSERT INTO chat (sid, pfrom, pto, mes, datetime) VALUES ('s1', 'A', '2', 'أهلاً علي', '2026-12-01 10:00:00'), ('s1', '1', 'A', 'سؤال من كريم', '2026-12-02 10:00:00')");
            var app = LoggedIn(0, "s1", "mpass");
            TapMenu(app, "المراسلة");
            var chats = Shown(app);
            var list = Named<ListView>(chats, "ContactList");
            Until(() => list.ItemsSource != null, "the conversations");
            var items = list.ItemsSource.Cast<ChatList.ChatListItem>().ToList();
            // The later conversation is listed first, and only the one whose last message came
            // from the pupil has showpalert set.
            Assert.Equal(new[] { "كريم", "علي" }, items.Select(i => i.pname));
            Assert.Equal(new[] { true, false }, items.Select(i => i.showpalert));
            // Searching for a pupil who has no chat still finds him, so the list holds pupils, not
            // just conversations; clearing the search restores the full order.
            Named<SearchBar>(chats, "SearchBar").Text = "زيد";
            Assert.Equal("زيد", list.ItemsSource.Cast<ChatList.ChatListItem>().Single().pname);
            Named<SearchBar>(chats, "SearchBar").Text = "";

            // Row 0 is كريم again once the search is cleared.
            list.NotifyRowTapped(0, null);
            Until(() => Shown(app) is Chat, "the conversation");
            var chat = Shown(app);
            Assert.Equal("كريم", chat.Title);
            Assert.Equal(new[] { "سؤال من كريم" }, Screen.Visible<ChatBubble>(chat).Select(b => b.mes));
            Named<EditorGrows>(chat, "SendEditorGrows").Text = "الجواب";
            Click(Named<Button>(chat, "Send"));
            Until(() => Rows("SELECT * FROM fcm_messages").Count == 1, "the push");
            // Sending writes a chat row from A to pupil 1, pushes to that pupil's token and
            // appends the bubble to the open page.
            Assert.Equal("tok-karim: رسالة", Pushes());
            Assert.Single(Rows("SELECT * FROM chat WHERE pfrom = 'A' AND pto = '1' AND mes = 'الجواب'"));
            Assert.Equal(new[] { "سؤال من كريم", "الجواب" }, Screen.Visible<ChatBubble>(chat).Select(b => b.mes));
        }

        [Fact]
        public void FirstMessageOfASchoolShowsWhenOpenedAgain()
        {
            Fresh();
            School();
            var app = LoggedIn(0, "s1", "mpass");
            TapMenu(app, "المراسلة");
            var chats = Shown(app);
            var list = Named<ListView>(chats, "ContactList");
            Until(() => list.ItemsSource != null, "the conversations");
            // With no seeded chats, the search narrows the list so that row 0 is the intended
            // pupil.
            Named<SearchBar>(chats, "SearchBar").Text = "كريم";
            list.NotifyRowTapped(0, null);
            Until(() => Shown(app) is Chat, "the conversation");
            Named<EditorGrows>(Shown(app), "SendEditorGrows").Text = "أول رسالة";
            Click(Named<Button>(Shown(app), "Send"));
            // An emptied editor marks that the send went through.
            Until(() => Named<EditorGrows>(Shown(app), "SendEditorGrows").Text == "", "sent");

            // Going back and opening the row again builds the conversation anew, so the bubble
            // must come from stored messages.
            Shown(app).Navigation.PopAsync();
            Until(() => Shown(app) == chats, "back to the list");
            list.NotifyRowTapped(0, null);
            Until(() => Shown(app) is Chat, "the conversation again");
            Assert.Equal(new[] { "أول رسالة" }, Screen.Visible<ChatBubble>(Shown(app)).Select(b => b.mes));
        }
    }
}
