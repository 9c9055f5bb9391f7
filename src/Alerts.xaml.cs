/*
 * Shows a page of alerts cached as a JSON array in the "alerts" setting and lets one login type
 * post new alerts and delete existing ones. GetAlertsData sorts the cached alerts newest first
 * into JTokens, and the first ten and each later batch are removed from it as TokenToScroll turns
 * them into ChatBubble views. Scrolling near the bottom pulls the next batch. Sending uploads any
 * images, inserts the row through Services, pushes a topic message and prepends the bubble.
 * Deleting removes the row and the cached entry, then hides the bubble.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLStorage;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    public partial class Alerts : ContentPage
    {
        /// <summary>
        /// Alerts sorted newest first that have not been shown yet; each loaded batch is removed
        /// from the front.
        /// </summary>
        List<JToken> JTokens = new List<JToken>();
        
        public Alerts()
        {
            InitializeComponent();
            // Only LoginType "0" keeps the send area, and OnDblClick ignores every other type, so
            // only that type can post or delete.
            if (Settings.GetSetting("LoginType") != "0")
            {
                SendLayout.IsVisible = false;
            }
            GetAlertsData();
        }

        public void GetAlertsData()
        {
            var msg = Settings.GetSetting("alerts");
            if (string.IsNullOrEmpty(msg))
            {
                Content.IsVisible = true;
                return;
            }

            var alertsArray = JArray.Parse(msg);

            // Stored datetimes use "yyyy-MM-dd HH:mm:ss", whose text order matches time order, so
            // this puts the newest alert first.
            JTokens = alertsArray.OrderByDescending(x => x["datetime"]).ToList();

            var first10 = JTokens.Take(10);
            TokenToScroll(first10);
            // Take is lazy over JTokens, so the count must be taken before the loop below removes
            // items. Counting afterwards would re-read the shortened list.
            var count = first10.Count();
            for (var i = 0; i < count; i++)
            {
                JTokens.RemoveAt(0);
            }

            // If the cache held an empty array, no bubble was added and the not-found label is
            // shown instead.
            if (AlertsListListView.Children.Count == 0)
            {
                NotFound.IsVisible = true;
            }

            Content.IsVisible = true;

        }

        void TokenToScroll(IEnumerable<JToken> tokens)
        {
            foreach (var t in tokens)
            {
                // ClassId keeps the alert's full JSON so that OnDblClick can parse it back to get
                // the row id. The display time adds ten hours to the stored value, which
                // Send_OnClicked stores ten hours early.
                var msg = new ChatBubble
                {
                    mes = t["alert"].ToString(),
                    mdate =
                        DateTime.Parse(t["datetime"].ToString()).AddHours(10).ToString(
                            "dd/MM/yyyy HH:mm"),
                    type = "A",
                    ClassId = t.ToString()
                };
                msg.OnDblClick += OnDblClick;
                
                msg.ShowImages = t["imgs"].ToString() != "";
                
                // Image names are joined with '#' by UploadImages, so splitting here gives one
                // file name per image.
                var imgSplit = t["imgs"].ToString().Split('#');
                foreach (var im in imgSplit)
                {
                    msg.AddImageFromFile(Services.UrlImages + im);
                }

                AlertsListListView.Children.Add(msg);
            }
        }

        private async void OnDblClick(object sender, EventArgs eventArgs)
        {
            if (Settings.GetSetting("LoginType") != "0") return;

            var action = await DisplayActionSheet("إختر", "إلغاء",
                null, "حذف");
            
            // A null result means the sheet was dismissed; the other check matches the cancel
            // button text passed above.
            if (action == null || action == "إلغاء") return;

            if (action == "حذف")
            {
                // The sender is the ChatBubble that raised the event, and its ClassId holds the
                // JSON set in TokenToScroll.
                DeleteThis((ChatBubble)sender, JToken.Parse(((View)sender).ClassId));
            }
        }

        private async void DeleteThis(ChatBubble b, JToken tok)
        {
            var sure = await DisplayAlert("التنبيهات العامة", "هل أنت متأكد من الحذف؟", "نعم", "لا");

            if (!sure) return;

            try
            {
                // Single quotes in the id are doubled before it goes into the SQL literal.
                var res = await Services.Insert("Delete From alerts where id = '" + tok["id"].ToString().Replace("'", "''") + "'", "", "");

                if (!res)
                {
                    await DisplayAlert("التنبيهات العامة", "فشل الحذف", "OK");
                    Send.IsEnabled = true;
                    return;
                }

                // The cached entry is removed only after the server delete succeeds, so the cache
                // and server stay in step.
                Settings.DeleteJsonSubSettingWhere("alerts", "id", tok["id"].ToString());

                b.IsVisible = false;

            }
            catch (Exception ex)
            {
                await DisplayAlert("التنبيهات العامة", "فشل الحذف", "OK");
                Send.IsEnabled = true;
                return;
            }
        }

        private async void Alerts_OnAppearing(object sender, EventArgs e)
        {
        }

        public async void ScrollToEnd()
        {
            await Task.Delay(1000);

            await AlertsScrollView.ScrollToAsync(AlertsListListView,
                ScrollToPosition.End, false);
            Content.IsVisible = true;
        }

        private async void Send_OnClicked(object sender, EventArgs e)
        {
            // Nothing is sent when there is neither text nor an image. Send stays disabled from
            // here until every path has finished.
            if (string.IsNullOrEmpty(SendEditorGrows.Text) && ImageList.ImageByteList.Count == 0) return;

            Send.IsEnabled = false;

            if (SendEditorGrows.Text == null)
            {
                SendEditorGrows.Text = "";
            }


            var ssid = Settings.GetJsonSubSetting("school", "ssid");

            var imguploadresult = "";

            if (ImageList.ImageByteList.Count > 0)
            {
                // Images are uploaded first. A null result aborts the send before any row is
                // inserted.
                if ((imguploadresult = await UploadImages(ImageList.ImageByteList)) == null)
                {
                    await DisplayAlert("التنبيهات العامة", "فشل الإرسال", "OK");
                    Send.IsEnabled = true;
                    return;
                }
            }

            // The text and image names have single quotes doubled. The SQL is built from the
            // trimmed text.
            var res = await Services.Insert(
                    "INSERT INTO alerts (sid, alert, imgs) VALUES ( '" + ssid +
                    "', '" + SendEditorGrows.Text.Trim().Replace("'", "''") + "', '" + imguploadresult.Replace("'", "''") + "')",
                    "", "");

            if (!res)
            {
                await DisplayAlert("التنبيهات العامة", "فشل الإرسال", "OK");
                Send.IsEnabled = true;
                return;
            }

            PushMessageSender.SendMessage("/topics/school_" + ssid, "التنبيهات", "تنبيه عام", false, "");

            var msg = new ChatBubble { mes = SendEditorGrows.Text.Trim(), mdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), type = "A" };
            
            msg.ShowImages = imguploadresult != "";
            var imgSplit = imguploadresult.Split('#');
            foreach (var im in imgSplit)
            {
                msg.AddImageFromFile(Services.UrlImages + im);
            }

            AlertsListListView.Children.Insert(0, msg);

            // The cached copy stores the time minus ten hours, so TokenToScroll's plus ten shows
            // the current time after a reload. JsonConvert.ToString quotes and escapes the alert
            // text.
            Settings.AppendSetting("alerts", true,
                "{\"id\":\"0\",\"sid\":\"" + ssid + "\",\"alert\":" + JsonConvert.ToString(SendEditorGrows.Text.Trim()) + ",\"datetime\":\"" + DateTime.Now.AddHours(-10).ToString("yyyy-MM-dd HH:mm:ss") + "\",\"imgs\":\"" + imguploadresult + "\"}");

            NotFound.IsVisible = false;
            SendEditorGrows.Text = "";
            ImageList.Clear();
            Send.IsEnabled = true;
        }

        private void AlertsScrollView_OnChildAdded(object sender, ElementEventArgs e)
        {
            
        }

        /// <summary>
        /// Each image is written to the same temp file, replaced on every pass, and posted to
        /// Services.UrlImageUpload. For two images whose replies are "done--a" and "done--b", the
        /// result is "a#b". Any reply without the marker, or any exception, returns null, and names
        /// from earlier uploads are dropped.
        /// </summary>
        private async Task<string> UploadImages(List<byte[]> list)
        {
            var res = "";

            foreach (var bytes in list)
            {
                var folder =
                    await FileSystem.Current.LocalStorage.CreateFolderAsync("TempImages",
                        CreationCollisionOption.OpenIfExists);
                var file = await folder.CreateFileAsync("tempimg.jpg", CreationCollisionOption.ReplaceExisting);
                var fs = await file.OpenAsync(PCLStorage.FileAccess.ReadAndWrite);
                await fs.WriteAsync(bytes, 0, bytes.Length);
                fs.Close();

                try
                {
                    var webClient = new WebClient();
                    webClient.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                    var result = await webClient.UploadFileTaskAsync(
                        Services.UrlImageUpload,
                        "POST", file.Path);
                    var response = Encoding.UTF8.GetString(result, 0, result.Length);

                    if (!response.Contains("done--")) return null;
                    if (res != "") res += "#";
                    res += response.Replace("done--", "");

                }
                catch (Exception)
                {
                    return null;
                }
            }
            return res;
        }

        private void AlertsScrollView_OnScrolled(object sender, ScrolledEventArgs e)
        {
            // Fires when the view is within 10 units of its bottom. When JTokens is empty, Take
            // yields nothing and no bubbles are added.
            if (e.ScrollY >= ((ScrollView)sender).ContentSize.Height - ((ScrollView) sender).Height - 10)
            {
                
                var first10 = JTokens.Take(10);
                TokenToScroll(first10);

                var count = first10.Count();
                for (var i = 0; i < count; i++)
                {
                    JTokens.RemoveAt(0);
                }
            }
        }

        private void SendEditorStack_OnTapped(object sender, EventArgs e)
        {
            SendEditorGrows.Focus();
        }
    }
}
