/*
 * Covers the teacher's screens (login type 1): entering, saving, sending, reopening and deleting a
 * monthly grade sheet, sending a term sheet, and cycling, saving and sending evaluations.
 * OpenGrades answers the subject-class prompt and the sheet prompt before tapping the menu, and
 * Mark reaches one pupil's mark entry on the open sheet. Saves land in local settings, and sends
 * land in updates rows plus, for monthly sheets and evaluations, a push to the class topic.
 */
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class TeacherTests
    {
        /// <summary>
        /// Single fails the test if the pupil's row is missing or repeated.
        /// </summary>
        static Entry Mark(Page sheet, string pupil) =>
            Screen.Visible<DegSheetItem>(sheet).Single(i => i.pname == pupil).FindByName<Entry>("Deg");

        static Page OpenGrades(App app, string sheet)
        {
            var before = Shown(app);
            Answer("الرياضيات | الأول أ", sheet);
            TapMenu(app, "الدرجات");
            // Requiring a page other than the one shown before keeps an already open sheet from
            // satisfying the wait.
            Until(() => Shown(app) is DegSheet && Shown(app) != before, "the sheet " + sheet);
            return Shown(app);
        }

        [Fact]
        public void MonthlySheetEnteredSavedSentListedAndDeleted()
        {
            Fresh();
            School();
            var app = LoggedIn(1, "s1", "tpass");
            var sheet = OpenGrades(app, "شهري جديد");
            Named<Entry>(sheet, "DegEntry").Text = "%50";
            // The sheet maximum ends as 100, which bounds the marks below and appears in brackets
            // in the saved key.
            Named<Entry>(sheet, "DegEntry").Text = "100";
            Named<Entry>(sheet, "TitlEntry").Text = "مسودة";
            Mark(sheet, "علي").Text = "150";
            // 150 is above the maximum of 100, so the entry is cleared.
            Assert.Equal("", Mark(sheet, "علي").Text);
            Mark(sheet, "علي").Text = "15";
            Assert.Equal("%15", Mark(sheet, "علي").Text);
            Mark(sheet, "كريم").Text = "ص";
            // Both ص and 00 turn into صفر.
            Assert.Equal("صفر", Mark(sheet, "كريم").Text);
            Mark(sheet, "كريم").Text = "00";
            Assert.Equal("صفر", Mark(sheet, "كريم").Text);
            Mark(sheet, "كريم").Text = "85";
            Mark(sheet, "علي").Text = "45";

            Click(sheet.ToolbarItems.Single(t => t.Text == "حفظ"));
            Until(() => Said("تم الحفظ"), "saved");
            // The draft key joins class, subject and title with its maximum in brackets, and ends
            // with tmmdeg.
            Assert.Equal("@1|85@@2|45@", Settings.GetSetting("tdeg@c1@sb1@مسودة (100)tmmdeg"));
            Named<Entry>(sheet, "TitlEntry").Text = "اختبار";
            Click(sheet.ToolbarItems.Single(t => t.Text == "إرسال"));
            Until(() => Said("تم الإرسال") && Pushes() != "", "sent");
            Assert.Equal("@1|85@@2|45@", Rows("SELECT value FROM updates WHERE ukey = 'tmdeg@c1@sb1@اختبار (100)' AND sid = 's1'").Single()["value"]);
            // A monthly sheet is sent under its tmdeg key and pushed to the class topic, and the
            // local copy is kept under the new title.
            Assert.Equal("/topics/class_s1_c1: درجات - اختبار", Pushes());
            Assert.Equal("@1|85@@2|45@", Settings.GetSetting("tdeg@c1@sb1@اختبار (100)tmmdeg"));

            sheet = OpenGrades(app, "اختبار (100)");
            // The sent sheet is offered among the prompt's buttons, and opening it hides the title
            // fields.
            Assert.Contains("اختبار (100)", DeviceStubs.Platform.Shown.Last().Buttons);
            Assert.False(Named<StackLayout>(sheet, "TitleLayout").IsVisible);
            // Rows list علي before كريم, so pupil 2's 45 comes first.
            Assert.Equal(new[] { "45", "85" }, Screen.Visible<DegSheetItem>(sheet).Select(i => i.degree));
            // The confirm prompt is answered yes before the delete is clicked.
            Answer(true);
            Click(sheet.ToolbarItems.Single(t => t.Text == "حذف"));
            Until(() => Said("تم الحذف"), "deleted");
            // Deleting removes both the sent row and the local copy.
            Assert.Empty(Rows("SELECT * FROM updates"));
            Assert.Null(Settings.GetSetting("tdeg@c1@sb1@اختبار (100)tmmdeg"));
        }

        [Fact]
        public void TermSheetSendsWithoutAPush()
        {
            Fresh();
            School();
            var app = LoggedIn(1, "s1", "tpass");
            var sheet = OpenGrades(app, "الفصل الأول");
            // A term sheet has no title to enter.
            Assert.False(Named<StackLayout>(sheet, "TitleLayout").IsVisible);
            Mark(sheet, "كريم").Text = "90";
            Click(sheet.ToolbarItems.Single(t => t.Text == "إرسال"));
            Until(() => Said("تم الإرسال"), "sent");
            // The key ends in the term id tm1, and the unmarked pupil 2 is sent with an empty
            // value.
            Assert.Equal("@1|90@@2|@", Rows("SELECT value FROM updates WHERE ukey = 'tdeg@c1@sb1@tm1'").Single()["value"]);
            // A term sheet queues no push.
            Assert.Equal("", Pushes());
        }

        [Fact]
        public void EvaluationCycledSavedAndSent()
        {
            Fresh();
            School();
            var app = LoggedIn(1, "s1", "tpass");
            Answer("الرياضيات | الأول أ");
            TapMenu(app, "التقييم");
            Until(() => Shown(app) is Eval, "the evaluation");
            var items = Screen.Visible<EvalItem>(Shown(app)).ToList();
            Assert.Equal(new[] { "علي", "كريم" }, items.Select(i => i.pname));
            var karim = items[1].FindByName<Button>("AbsButton");
            Click(karim);
            // The first click gives جيد جداً, four more reach متدني and two more return to جيد
            // جداً, so the states cycle in six steps.
            Assert.Equal("جيد جداً", items[1].state);
            Click(karim);
            Click(karim);
            Click(karim);
            Click(karim);
            Assert.Equal("متدني", items[1].state);
            Click(karim);
            Click(karim);
            Assert.Equal("جيد جداً", items[1].state);
            Click(Shown(app).ToolbarItems.Single(t => t.Text == "حفظ"));
            Until(() => Said("تم الحفظ"), "saved");

            var first = Shown(app);
            Answer("الرياضيات | الأول أ");
            TapMenu(app, "التقييم");
            Until(() => Shown(app) is Eval && Shown(app) != first, "the evaluation again");
            // The new page reloads the saved state of كريم.
            Assert.Equal(new[] { "ممتاز", "جيد جداً" }, Screen.Visible<EvalItem>(Shown(app)).Select(i => i.state));
            Click(Shown(app).ToolbarItems.Single(t => t.Text == "إرسال"));
            Until(() => Said("تم الإرسال") && Pushes() != "", "sent");
            var sent = Rows("SELECT title, value FROM updates WHERE ukey = 'eval@c1@sb1'").Single();
            Assert.Equal("تقييم - الرياضيات | الأول أ", sent["title"]);
            // Pupil 1 is كريم, so the sent value pairs 1 with جيد جداً.
            Assert.Equal("@1|جيد جداً@@2|ممتاز@", sent["value"]);
            // Unlike a term sheet, an evaluation is pushed to the class topic, with the subject in
            // the title.
            Assert.Equal("/topics/class_s1_c1: تقييم - الرياضيات", Pushes());
        }
    }
}
