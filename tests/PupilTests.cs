/*
 * Checks what a logged-in pupil (login type 2) sees: the grade grid with rank and monthly marks,
 * per-subject evaluations, the absence days with their counts, and the conversation with the
 * school. Karim seeds a fresh school with updates rows sent for class c1 and returns the app
 * logged in as pupil 1, so the first three tests read the same prepared data. Pages are opened
 * from the menu and read through the Named and Screen lookups.
 */
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class PupilTests
    {
        /// <summary>Karim (pupil 1, class c1) logged in, with a monthly sheet, an evaluation and two days sent for his class.</summary>
        static App Karim()
        {
            Fresh();
            School();
            // Each value holds @id|value@ pairs per pupil: pupil 1 has 77 on the monthly sheet and
            // جيد in mathematics, is absent on days one and three, and is on leave on day two.
            Sql("INSERT INTO updates (title, ukey, value, sid) VALUES " +
                "('درجات - الرياضيات - الأول أ | اختبار (100)', 'tmdeg@c1@sb1@اختبار (100)', '@1|77@@2|50@', 's1'), " +
                "('تقييم - الرياضيات | الأول أ', 'eval@c1@sb1', '@1|جيد@@2|ممتاز@', 's1'), " +
                "('غيابات - الأول أ - 01/12/2026', 'abs@c1@01/12/2026', '@1|غائب@@2|حاضر@', 's1'), " +
                "('غيابات - الأول أ - 02/12/2026', 'abs@c1@02/12/2026', '@1|مجاز@@2|غائب@', 's1'), " +
                "('غيابات - الأول أ - 03/12/2026', 'abs@c1@03/12/2026', '@1|غائب@@2|حاضر@', 's1')");
            return LoggedIn(2, "s1", "ppass");
        }

        [Fact]
        public void GradesGridRanksAndMonthlyMarks()
        {
            var app = Karim();
            TapMenu(app, "الدرجات");
            var deg = Assert.IsType<Deg>(Shown(app));
            var grid = Named<Grid>(deg, "DeGrid");
            // Looks up the mark box at one grid cell; row 0 holds the term headers, so subjects
            // start at row 1.
            DegBox Box(int row, int column) => grid.Children.OfType<DegBox>().Single(b => Grid.GetRow(b) == row && Grid.GetColumn(b) == column);

            // Subjects by rows (الرياضيات, اللغة العربية), terms right to left (الفصل الأول in column 1).
            Assert.Equal(new[] { "الفصل الأول", "الفصل الثاني" }, new[] { 1, 0 }.Select(c => grid.Children.OfType<Label>().Single(l => Grid.GetRow(l) == 0 && Grid.GetColumn(l) == c).Text));
            Assert.Equal("85", Box(1, 1).D);
            Assert.Equal(Color.Black, Box(1, 1).DColor);
            Assert.Equal("30", Box(2, 1).D);
            // A low mark is drawn in Maroon, so 85 stays black while 30 turns Maroon.
            Assert.Equal(Color.Maroon, Box(2, 1).DColor);
            Assert.Equal("40", Box(1, 0).D);
            Assert.Equal("غ", Box(1, 0).Q);
            Assert.Equal(Color.Black, Box(1, 0).DColor);
            Assert.Equal(new[] { "الثالث", "الفصل الأول" }, Screen.Texts(Named<StackLayout>(deg, "NatLayout")));
            // The 77 comes from the seeded tmdeg row and is shown with its subject and sheet
            // title.
            Assert.Equal(new[] { "77", "الرياضيات | اختبار (100)" }, Screen.Texts(Named<StackLayout>(deg, "TDegLayout")));
            // A zero mark is shown as the word صفر and coloured Maroon.
            Assert.Equal("صفر", Box(2, 0).D);
            Assert.Equal(Color.Maroon, Box(2, 0).DColor);

            // A pupil of another school with Karim's password sees his own grades.
            Sql("INSERT INTO pupils (sid, cid, namee, passworde, deg, g) VALUES ('s2', 'c1', 'سعد', 'ppass', 'd@re@T1!60!', '')");
            app = LoggedIn(2, "s2", "ppass");
            TapMenu(app, "الدرجات");
            grid = Named<Grid>(Assert.IsType<Deg>(Shown(app)), "DeGrid");
            Assert.Equal("60", Box(1, 1).D);
        }

        [Fact]
        public void EvaluationPerSubject()
        {
            var app = Karim();
            TapMenu(app, "التقييم");
            var items = Screen.Visible<EvalItem>(Shown(app)).ToList();
            Assert.Equal(new[] { "الرياضيات", "اللغة العربية" }, items.Select(i => i.pname));
            // A subject with no evaluation row shows لا يوجد.
            Assert.Equal(new[] { "جيد", "لا يوجد" }, items.Select(i => i.state));
            items[0].FindByName<Button>("AbsButton").SendClicked();
            // On the pupil's side the button leaves the state unchanged.
            Assert.Equal("جيد", items[0].state);
        }

        [Fact]
        public void AbsencesAndLeavesWithTheirCounts()
        {
            var app = Karim();
            TapMenu(app, "الغيابات والإجازات");
            var page = Assert.IsType<pAbsence>(Shown(app));
            var days = Screen.Visible<Label>(Named<StackLayout>(page, "AlertsListListView")).ToList();
            Assert.Equal(new[] { "01/12/2026", "02/12/2026", "03/12/2026" }, days.Select(d => d.Text.Split('\n').Last()));
            // ToHex gives #AARRGGBB, so dropping the FF alpha leaves the colour: #FACACA marks an
            // absence and #FFECB3 a leave.
            Assert.Equal(new[] { "#FACACA", "#FFECB3", "#FACACA" }, days.Select(d => d.BackgroundColor.ToHex().Replace("#FF", "#")));
            var counts = Named<Label>(page, "TitleLabel").Text;
            // The title counts two absences (days one and three) and one leave (day two).
            Assert.StartsWith("الغيابات\t \t2\t", counts);
            Assert.Contains("الإجازات\t \t1\t", counts);
        }
    
        [Fact]
        public void ConversationWithTheSchoolStartingEmpty()
        {
            Fresh();
            School();
            var app = LoggedIn(2, "s1", "ppass");
            TapMenu(app, "المراسلة");
            var chat = Assert.IsType<pChat>(Shown(app));
            Assert.Empty(Screen.Visible<ChatBubble>(chat));
            Named<EditorGrows>(chat, "SendEditorGrows").Text = "سؤال عن الواجب";
            Click(Named<Button>(chat, "Send"));
            Until(() => Named<EditorGrows>(chat, "SendEditorGrows").Text == "", "sent");
            // The pupil's message is stored from pupil id 1 to A within school s1.
            Assert.Single(Rows("SELECT * FROM chat WHERE sid = 's1' AND pfrom = '1' AND pto = 'A' AND mes = 'سؤال عن الواجب'"));
            Assert.Equal(new[] { "سؤال عن الواجب" }, Screen.Visible<ChatBubble>(chat).Select(b => b.mes));

            TapMenu(app, "المراسلة");
            // Tapping the menu again must yield a new page, so the bubble shown after it is loaded
            // from storage.
            Until(() => Shown(app) is pChat again && again != chat, "the page again");
            Assert.Equal(new[] { "سؤال عن الواجب" }, Screen.Visible<ChatBubble>(Shown(app)).Select(b => b.mes));
        }
    }
}
