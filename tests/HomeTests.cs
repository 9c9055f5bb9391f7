/*
 * Checks the school page feed: posts in pages of ten, newest first, with a next link. A failed
 * next request keeps the posts already shown. Only the principal can change the feed's address
 * through the toolbar. When the feed server does not know the page, cached posts are shown if
 * there are any; otherwise a no-connection message appears.
 */
using System.Linq;
using Ixtefen;
using Xamarin.Forms;
using Xunit;
using static Tests.Stage;

namespace Tests
{
    public class HomeTests
    {
        [Fact]
        public void PagePostsTenAtATimeAndTheAddressChanges()
        {
            Fresh();
            School();
            for (int i = 1; i <= 12; i++)
                Sql("INSERT INTO feed_posts (page, message, picture, datetime) VALUES ('noor', @0, @1, @2)", "منشور " + i, "http://127.0.0.1:9/p" + i + ".jpg", new System.DateTime(2026, 11, i));
            Sql("INSERT INTO feed_posts (page, message) VALUES ('other', 'صفحة أخرى')");
            var app = LoggedIn(0, "s1", "mpass");
            TapMenu(app, "التبليغات");
            var home = Shown(app);
            var posts = Named<StackLayout>(home, "PostsLayout");
            Until(() => Named<StackLayout>(home, "MainLayout").IsVisible && posts.Children.Count == 10, "ten posts");
            // The first ten are posts 12 down to 3.
            Assert.Equal(Enumerable.Range(3, 10).Reverse().Select(i => "منشور " + i), posts.Children.Select(p => Screen.Texts(p).Single()));
            Assert.Equal("http://127.0.0.1:9/p12.jpg", ((UriImageSource)Screen.Visible<Image>(posts.Children[0]).Single().Source).Uri.ToString());

            var next = Named<Label>(home, "NextLabel");
            // Moving the posts to another page makes the next request hit an unknown page. The
            // view must come back from loading with the same ten posts.
            Sql("UPDATE feed_posts SET page = 'gone' WHERE page = 'noor'");
            Tap(next);
            Until(() => Named<StackLayout>(home, "MainLayout").IsVisible && !Named<StackLayout>(home, "LoadingLayout").IsVisible, "the posts back after a failed next");
            Assert.Equal(10, posts.Children.Count);
            Sql("UPDATE feed_posts SET page = 'noor' WHERE page = 'gone'");
            Tap(next);
            // With the posts restored, the next request returns posts 2 and 1, and NextLabel hides
            // because nothing follows.
            Until(() => posts.Children.Count == 2 && Named<StackLayout>(home, "MainLayout").IsVisible, "the last two");
            Assert.Equal(new[] { "منشور 2", "منشور 1" }, posts.Children.Select(p => Screen.Texts(p).Single()));
            Assert.False(next.IsVisible);

            Click(home.ToolbarItems.Single(t => t.Text == "تغيير العنوان"));
            Assert.True(Named<StackLayout>(home, "ChangeLinkLayout").IsVisible);
            // With LinkEntry empty, the click changes nothing and the button ends up enabled
            // again.
            Click(Named<Button>(home, "ChangeButton"));
            DeviceStubs.Platform.Pump(System.TimeSpan.FromMilliseconds(200));
            Assert.True(Named<Button>(home, "ChangeButton").IsEnabled);
            Assert.Equal("noor", Rows("SELECT fpage FROM schools WHERE ssid = 's1'").Single()["fpage"]);
            // The surrounding spaces must be trimmed before saving, so fpage becomes "other".
            Named<Entry>(home, "LinkEntry").Text = " other ";
            Click(Named<Button>(home, "ChangeButton"));
            Until(() => Said("تم التغيير"), "changed");
            Assert.Equal("other", Rows("SELECT fpage FROM schools WHERE ssid = 's1'").Single()["fpage"]);

            app = LoggedIn(1, "s1", "tpass");
            TapMenu(app, "التبليغات");
            // A teacher logging in afterwards sees posts from the new page but gets no toolbar
            // items.
            Until(() => Screen.Texts(Shown(app)).Contains("صفحة أخرى"), "the new page's posts");
            Assert.Empty(Shown(app).ToolbarItems);

            // A page the feed server doesn't know: the cached posts stay; with none cached, the user is told.
            Sql("UPDATE schools SET fpage = 'nopage' WHERE ssid = 's1'");
            // A restart keeps the teacher's stored login and the posts cached from page other.
            app = Start();
            Until(() => app.MainPage is MDP mdp && mdp.Master != null, "the menu");
            TapMenu(app, "التبليغات");
            Until(() => Named<StackLayout>(Shown(app), "MainLayout").IsVisible && Screen.Texts(Shown(app)).Contains("صفحة أخرى"), "the cached posts");
            // A new pupil login finds nothing cached, so the message is shown and the loading view
            // is hidden.
            app = LoggedIn(2, "s1", "ppass");
            TapMenu(app, "التبليغات");
            Until(() => Said("لا يوجد اتصال بالانترنت"), "the message");
            Assert.False(Named<StackLayout>(Shown(app), "LoadingLayout").IsVisible);
        }
    }
}
