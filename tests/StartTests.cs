/*
 * Checks app start-up: the login page's refusal of incomplete input, and how a stored login opens
 * the page named by App.ExtrasTitle even when the server is unreachable. Each case builds a new
 * app with Start after setting up storage, so the title is set before Start runs.
 */
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void LoginWithAnEmptyFieldAsksForEverything()
        {
            Fresh();
            var app = Start();
            var login = (Page)app.MainPage;
            Named<Picker>(login, "TypePicker").SelectedIndex = 0;
            Named<Entry>(login, "sidEntry").Text = "s1";
            // Only the type and the school id are filled, leaving the remaining fields empty.
            Click(Named<Button>(login, "EnterButton"));

            Until(() => Said("ادخل جميع المعلومات"), "the alert");
            Assert.IsType<Login>(app.MainPage);
            // The app stays on Login with the button enabled again, so the user can retry.
            Assert.True(Named<Button>(login, "EnterButton").IsEnabled);
        }

        [Fact]
        public void TappedNotificationOpensItsPageFromAStoredLoginWithNoServer()
        {
            Fresh(Unreachable);
            // The stored pupil data holds one subject, two terms and a deg string with 85 in T1
            // and 30 in T2, which the grades page shows without reaching the server.
            Stored("LoginType", "2",
                "pupillogin", "[{\"id\":\"7\",\"sid\":\"s1\",\"cid\":\"c1\",\"passworde\":\"ppass\"}]",
                "pupildata", "[{\"id\":\"7\",\"namee\":\"كريم\",\"token\":\"\",\"deg\":\"d@re@T1!85!$d@re@T2!30!\",\"g\":\"\"}]",
                "psubj", "[{\"id2\":\"sb1\",\"namee\":\"الرياضيات\"}]",
                "pterms", "[{\"id2\":\"tm1\",\"namee\":\"الفصل الأول\",\"symp\":\"T1\",\"deg\":\"100\"},{\"id2\":\"tm2\",\"namee\":\"الفصل الثاني\",\"symp\":\"T2\",\"deg\":\"100\"}]",
                "active", "[{\"active\":\"Yes\"}]");

            App.ExtrasTitle = "درجات - الرياضيات";
            var app = Start();
            Until(() => Shown(app) is Deg, "the grades");
            var boxes = Named<Grid>(Shown(app), "DeGrid").Children.OfType<DegBox>().ToList();
            Assert.Equal(new[] { "85", "30" }, boxes.Select(b => b.D));
            Assert.Contains("كريم", Menu(app));

            // Each notification title is paired with the page it must open; both absence texts
            // lead to pAbsence.
            foreach (var (title, page) in new[] { ("تنبيه عام", typeof(Alerts)), ("تقييم - الرياضيات", typeof(pEval)), ("رسالة", typeof(pChat)),
                         ("واجب", typeof(HomeWork)), ("الطالب غائب لهذا اليوم", typeof(pAbsence)), ("الطالب مجاز لهذا اليوم", typeof(pAbsence)) })
            {
                App.ExtrasTitle = title;
                app = Start();
                // Waiting for Master as well checks that the menu was built, not just the shown
                // page.
                Until(() => Shown(app)?.GetType() == page && ((MDP)app.MainPage).Master != null, title);
            }
        }
    }
}
