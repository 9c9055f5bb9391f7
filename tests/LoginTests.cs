/*
 * Covers login and the pages it leads to for each user type. The tests check each role's menu,
 * refused logins (wrong password, no connection, inactive school), a password changed on the
 * server, reloading of a stored login, logout confirmation, the about text and the register's
 * download and search. Each test starts with Fresh and School.
 */
using System.IO;
using System.Linq;
using DeviceStubs;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class LoginTests
    {
        [Theory]
        [InlineData(0, "mpass", "المدير", new[] { "الغيابات", "المراسلة", "التنبيهات العامة", "دليل القيود" }, "الواجبات")]
        [InlineData(1, "tpass", "سالم", new[] { "الدرجات", "التقييم", "الواجبات", "التنبيهات العامة" }, "الغيابات")]
        [InlineData(2, "ppass", "كريم", new[] { "الدرجات", "التقييم", "الواجبات", "الغيابات والإجازات", "المراسلة" }, "دليل القيود")]
        public void EachRoleReachesItsMenu(int type, string password, string title, string[] entries, string notThere)
        {
            Fresh();
            School();
            var app = LoggedIn(type, "s1", password);

            var menu = Menu(app);
            Assert.Equal(title, menu[0]);
            Assert.All(entries, e => Assert.Contains(e, menu));
            Assert.DoesNotContain(notThere, menu);
            Assert.Contains("حول المدرسة", menu);
            // Every role lands on the general alerts after login.
            Until(() => Shown(app) is Alerts, "the general alerts");
        }

        [Fact]
        public void RefusedLogins()
        {
            Fresh();
            School();
            var app = Start();
            Login(app, 2, "s1", "wrong");
            Until(() => Said("معلومات الدخول خاطئة"), "wrong password");
            // A wrong password clears the password entry.
            Assert.Equal("", Named<Entry>(app.MainPage, "PasswordEntry").Text);

            // Starting with the server unreachable leaves the app on the Login page with the
            // no-connection message.
            Fresh(Unreachable);
            app = Start();
            Login(app, 1, "s1", "tpass");
            Until(() => Said("لا يوجد اتصال بالانترنت"), "no connection");
            Assert.IsType<Login>(app.MainPage);

            Fresh();
            // An inactive school refuses the login and keeps the entry form shown. Later asserts
            // show that a plain restart repeats the message and stays on Login.
            School(active: "No");
            app = Start();
            Login(app, 0, "s1", "mpass");
            Until(() => Platform.Shown.Any(d => d.Message.Contains("صلاحية حساب المدرسة")), "inactive school");
            Assert.True(Named<StackLayout>(app.MainPage, "EnterLayout").IsVisible);
            // Cleared so that the next wait can only match a dialog shown after the restart.
            Platform.Shown.Clear();
            app = Start();
            Until(() => Platform.Shown.Any(d => d.Message.Contains("صلاحية حساب المدرسة")), "still inactive on the next start");
            Assert.IsType<Login>(app.MainPage);
        }

        [Fact]
        public void PrincipalPasswordChangedOnTheServer()
        {
            Fresh();
            School();
            LoggedIn(0, "s1", "mpass");
            // Changing the principal's password on the server after login makes the next start
            // show the password-changed message and return to the login form.
            Sql("UPDATE schools SET passworde = 'new' WHERE ssid = 's1'");

            var app = Start();
            Until(() => Platform.Shown.Any(d => d.Message.Contains("لقد تم تغيير كلمة المرور")), "password changed");
            Assert.IsType<Login>(app.MainPage);
            Assert.True(Named<StackLayout>(app.MainPage, "EnterLayout").IsVisible);
        }

        [Fact]
        public void StoredLoginReloadsAndOpensTheMenu()
        {
            Fresh();
            School();
            LoggedIn(1, "s1", "tpass");
            // The about text is changed on the server, so a restart with the stored login must
            // fetch it again rather than show the old text.
            Sql("UPDATE schools SET about = 'نص جديد' WHERE ssid = 's1'");

            var app = Start();
            Until(() => app.MainPage is MDP mdp && mdp.Master != null, "the menu");
            Assert.Equal("سالم", Menu(app)[0]);
            TapMenu(app, "حول المدرسة");
            Assert.Equal("نص جديد", Named<Label>(Shown(app), "AboutLabel").Text);
        }

        [Fact]
        public void LogoutAsksThenShowsLogin()
        {
            Fresh();
            School();
            var app = LoggedIn(2, "s1", "ppass");

            // The logout question is answered no in advance, so the menu page must remain.
            Answer(false);
            TapMenu(app, "خروج");
            Until(() => Said("هل تريد الخروج حقاً"), "the question");
            Assert.IsType<MDP>(app.MainPage);

            Answer(true);
            TapMenu(app, "خروج");
            Until(() => app.MainPage is Login, "the login page");
            app = Start();
            // After logout a fresh start shows the entry form, not the loading view.
            Assert.True(Named<StackLayout>(app.MainPage, "EnterLayout").IsVisible);
            Assert.False(Named<StackLayout>(app.MainPage, "LoadingLayout").IsVisible);
        }

        [Fact]
        public void AboutShowsTheSchoolsText()
        {
            Fresh();
            School();
            var app = LoggedIn(2, "s1", "ppass");
            TapMenu(app, "حول المدرسة");
            Assert.Equal("مدرسة النور الابتدائية", Named<Label>(Shown(app), "AboutLabel").Text);
        }

        [Fact]
        public void RegisterDownloadsAndSearches()
        {
            Fresh();
            School();
            // As the assertions expect, the file yields three names and a title that is shown with
            // the count.
            File.WriteAllText(Path.Combine(Data, "gr_files", "act1.txt"), "أحمد علي@الأول$زيد خالد@الثاني$احمد سالم@الثالث#سجل القيود");
            var app = LoggedIn(0, "s1", "mpass");
            TapMenu(app, "دليل القيود");
            var register = Shown(app);
            Click(register.ToolbarItems.Single(t => t.Text == "تحديث"));
            var list = Named<ListView>(register, "QListView");
            Until(() => list.ItemsSource != null, "the register");
            Assert.Equal("سجل القيود  |  العدد: 3", Named<Label>(register, "NummLabel").Text);

            string Keys() => string.Join(",", list.ItemsSource.Cast<System.Collections.Generic.KeyValuePair<string, string>>().Select(kv => kv.Key));
            Named<SearchBar>(register, "SearchBar").Text = "أحمد";
            // Both spellings of the name match, whether it begins with hamza-alef or plain alef.
            Assert.Equal("أحمد علي,احمد سالم", Keys());
            Named<SearchBar>(register, "SearchBar").Text = "سالم";
            // With QSwitch off, a name found only as a later word gives no match; with it on, the
            // same word finds "احمد سالم".
            Assert.Equal("", Keys());
            Named<Switch>(register, "QSwitch").IsToggled = true;
            // Setting "سالم " and then "سالم" makes the text actually change, so the search runs
            // again after the switch is toggled. Setting the same value again would raise no
            // change.
            Named<SearchBar>(register, "SearchBar").Text = "سالم ";
            Named<SearchBar>(register, "SearchBar").Text = "سالم";
            Assert.Equal("احمد سالم", Keys());
        }
    }
}
