/*
 * Shows a paged list of posts fetched from a Graph feed for the page code stored in settings. The
 * constructor builds the page, adds a toolbar item that reveals the link-change panel when the
 * login type is "0", and starts the first load. GetDataFirst fetches the first page, caches the
 * raw JSON in settings, and reads the "data" array and the paging "next" link into _nextLink.
 * More_OnTapped follows _nextLink, and both loaders hand the posts to DataToTheForm, which
 * rebuilds the list. ChangeButton_OnClicked writes the entered text to the school's fpage through
 * Services.Insert.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Home : ContentPage
    {
        public Home()
        {
            InitializeComponent();

            // The toolbar item is only added when LoginType is "0"; for other values this page
            // offers no way to open ChangeLinkLayout.
            if (Settings.GetSetting("LoginType").ToString() == "0")
            {

                var tb = new ToolbarItem
                {
                    Text = "تغيير العنوان",
                    Order = ToolbarItemOrder.Primary,
                    Priority = 1
                };

                tb.Clicked += (sender, args) =>
                {
                    ChangeLinkLayout.IsVisible = true;
                };

                ToolbarItems.Add(tb);

            }

            GetDataFirst();
        }

        /// <summary>
        /// Returns the response body, or null on any failure, including a network error, a bad url
        /// or a non-success status (EnsureSuccessStatusCode throws), so callers only need to test
        /// for null or empty.
        /// </summary>
        public static async Task<string> GetFeed(string url)
        {
            try
            {
                using var client = new HttpClient();
                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return null;
            }
        }

        private string _url = "";

        /// <summary>
        /// Paging link of the most recently loaded page; an empty string means there is no further
        /// page, and NextLabel is hidden then.
        /// </summary>
        private string _nextLink = "";

        private async Task GetDataFirst()
        {
            MainLayout.IsVisible = false;
            LoadingLayout.IsVisible = true;

            var fcode = Settings.GetJsonSubSetting("fpage", "fpage");

            // The base address comes from the GRAPH_SERVER environment variable when it is set,
            // otherwise from the default. The fpage code goes before "/feed", and the query asks
            // for picture and message fields, 10 posts per page.
            _url =
                   (Environment.GetEnvironmentVariable("GRAPH_SERVER") ?? "https://graph.facebook.com/v2.10/") + fcode +
                   "/feed?fields=full_picture%2Cmessage&limit=10&access_token=YOUR_APP_ID|YOUR_APP_SECRET";




            // A successful fetch overwrites the cached "feed" setting, while a failed one leaves
            // it alone. The read below therefore falls back to the last stored feed, and the alert
            // only appears when nothing was ever cached.
            var feed = await GetFeed(_url);
            if (!string.IsNullOrEmpty(feed))
            {
                Settings.SetSetting("feed", feed);
            }

            var srv = Settings.GetSetting("feed");

            if (string.IsNullOrEmpty(srv))
            {
                LoadingLayout.IsVisible = false;
                await DisplayAlert("خطأ", "لا يوجد اتصال بالانترنت", "OK");
                return;
            }

            var json = JToken.Parse(srv);

            var array = json["data"] as JArray;

            // The null-conditional covers a missing "paging" object; a missing "next" yields null,
            // which becomes "".
            var next = json["paging"]?["next"];
            _nextLink = next != null ? next.ToString() : "";

            if (_nextLink == "")
            {
                NextLabel.IsVisible = false;
            }

            DataToTheForm(array);


            MainLayout.IsVisible = true;
            LoadingLayout.IsVisible = false;

        }


        /// <summary>
        /// Clears PostsLayout first, so each page replaces the previous one rather than appending.
        /// A card gets a label only when "message" exists and an image only when "full_picture"
        /// exists, so an item with neither adds an empty card. An exception in one item is
        /// swallowed, and the remaining items still render.
        /// </summary>
        private async void DataToTheForm(JArray posts)
        {
            PostsLayout.Children.Clear();

            foreach (var p in posts)
            {
                try
                {
                    var pLayout = new StackLayout
                    {
                        BackgroundColor = Color.AntiqueWhite,
                        Padding = new Thickness(5),
                        Margin = new Thickness(5)
                    };

                    var pMessageLbl = new Label
                    {
                        FontSize = 15,
                        HorizontalTextAlignment = TextAlignment.End
                    };

                    if (p["message"] != null)
                    {
                        pMessageLbl.Text = p["message"].ToString();
                    }

                    var pImg = new Image
                    {
                        Aspect = Aspect.AspectFit
                    };

                    if (p["full_picture"] != null)
                    {
                        pImg.Source = p["full_picture"].ToString();
                    }

                    if (p["message"] != null)
                    {
                        pLayout.Children.Add(pMessageLbl);
                    }
                    if (p["full_picture"] != null)
                    {
                        pLayout.Children.Add(pImg);
                    }

                    PostsLayout.Children.Add(pLayout);
                }

                catch (Exception)
                {
                }

                // Scrolls back to the top so the newly loaded page is shown from its first post.
                await ScrollView.ScrollToAsync(0, 0, false);
            }
        }

        /// <summary>
        /// On an empty fetch the current posts and _nextLink stay unchanged, so tapping again
        /// retries the same link. Parse errors are swallowed, and the layouts are restored after
        /// the catch either way.
        /// </summary>
        private async void More_OnTapped(object sender, EventArgs e)
        {
            MainLayout.IsVisible = false;
            LoadingLayout.IsVisible = true;

            try
            {
                var feed = await GetFeed(_nextLink);
                if (string.IsNullOrEmpty(feed))
                {
                    MainLayout.IsVisible = true;
                    LoadingLayout.IsVisible = false;
                    return;
                }
                var json = JToken.Parse(feed);

                var array = json["data"] as JArray;

                var next = json["paging"]?["next"];
                _nextLink = next != null ? next.ToString() : "";

                if (_nextLink == "")
                {
                    NextLabel.IsVisible = false;
                }

                DataToTheForm(array);
            }
            catch (Exception)
            {
            }

            MainLayout.IsVisible = true;
            LoadingLayout.IsVisible = false;
        }

        private async void ChangeButton_OnClicked(object sender, EventArgs e)
        {
            // Blank or whitespace input returns early, before the button is disabled.
            if (string.IsNullOrWhiteSpace(LinkEntry.Text)) return;
            // The button stays disabled while the update is awaited, so repeated taps don't resend
            // it, and it is re-enabled after either alert.
            ChangeButton.IsEnabled = false;
            var schoolSSID = Settings.GetJsonSubSetting("school", "ssid");
            var res = await Services.Insert("Update schools set fpage = '" + LinkEntry.Text.Trim().Replace("'", "''") + "' where ssid = '" + schoolSSID?.Replace("'", "''") + "'", "", "");

            // Only the update result is reported; the displayed feed is not reloaded with the new
            // page code.
            if (!res)
            {
                await DisplayAlert("تغيير", "فشل التغيير", "OK");
            }
            else
            {
                await DisplayAlert("تغيير", "تم التغيير", "OK");
            }
            ChangeButton.IsEnabled = true;

        }
    }
}
