/*
 * Shows homework as chat bubbles, newest first, in one of two forms that the constructor picks. In
 * the pupil form, an empty cid makes it render the homework already stored for the pupil's class
 * without fetching. In the teacher form, it first fetches one class and subject from the server
 * into a setting of its own, then renders from that setting, and shows the send box. Sending
 * inserts a row, pushes a notification to the class topic and puts a bubble on top without
 * reloading the list.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class HomeWork : ContentPage
    {
        /// <summary>
        /// The constructor's arguments, kept for the teacher form's fetch query, its insert and the
        /// push topic.
        /// </summary>
        private string pcid, psubjid, psid;
        // The pupil form reads its class's homework loaded at login; the teacher form loads one
        // class and subject into a setting of its own.
        private string hwSetting, subjSetting = "psubj";

        public HomeWork(string cid, string subjid, string sid)
        {
            InitializeComponent();
            pcid = cid;
            psubjid = subjid;
            psid = sid;
            // An empty cid selects the pupil form. The key is built from the cid stored in
            // pupillogin, and GetHwData reads whatever is already stored under it.
            if (cid == "")
            {
                hwSetting = "pthw@" + Settings.GetJsonSubSetting("pupillogin", "cid");
                GetHwData();
            }
            else
            {
                // The key is per class and subject: cid "c1" with subjid "sb1" gives "thw@c1@sb1".
                hwSetting = "thw@" + cid + "@" + subjid;
                subjSetting = "tsubj";
                SendLayout.IsVisible = true;
                LoadHwData();
            }
        }

        private async void LoadHwData()
        {
            // Awaiting the save first means GetHwData reads the rows just fetched rather than
            // older ones.
            await Services.GetAndSave(hwSetting, Services.Bind("Select * From hw Where sid = ? And cid = ? And subjid = ?", psid, pcid, psubjid));
            GetHwData();
        }

        public void GetHwData()
        {
            var hwJson = Settings.GetSetting(hwSetting);
            try
            {
                // Input that is not a JSON array, or an item lacking a field, ends the loop in the
                // empty catch. Bubbles added before the failure stay, and the loading view is
                // hidden either way.
                var hw = JArray.Parse(hwJson);
                var hwOrdered = hw.OrderByDescending(x => x["datetime"]);
                foreach (var item in hwOrdered)
                {

                    var subject = Settings.GetJsonSubSettingWhere(subjSetting,
                      "namee",
                      "id2",
                      item["subjid"].ToString());

                    var msg = new ChatBubble
                    {
                        mes = item["value"].ToString(),
                        mdate = DateTime.Parse(item["datetime"].ToString()).ToString("dd/MM/yyyy HH:mm") + " | " + subject,
                        type = "A"
                    };
                    AlertsListListView.Children.Add(msg);
                }

            }
            catch (Exception)
            {

            }

            LoadingLayout.IsVisible = false;
            // NotFound appears only when not a single bubble was added.
            if (AlertsListListView.Children.Count == 0)
            {
                NotFound.IsVisible = true;
            }
            Content.IsVisible = true;
        }

        private async void Send_OnClicked(object sender, EventArgs e)
        {
            // Empty or blank text sends nothing and leaves the button enabled.
            if (string.IsNullOrWhiteSpace(SendEditorGrows.Text)) return;

            // Disabled while the insert runs, so a second tap cannot insert the row twice.
            Send.IsEnabled = false;
            var text = SendEditorGrows.Text.Trim();

            // On failure the text stays in the editor and the button is re-enabled, so the user
            // can try again.
            if (!await Services.Insert(Services.Bind("INSERT INTO hw (sid, cid, subjid, value) VALUES (?, ?, ?, ?)", psid, pcid, psubjid, text)))
            {
                await DisplayAlert("الواجبات", "فشل الإرسال", "OK");
                Send.IsEnabled = true;
                return;
            }

            var subject = Settings.GetJsonSubSettingWhere(subjSetting, "namee", "id2", psubjid);
            // For example, sid "s1" and cid "c1" give the topic "/topics/class_s1_c1".
            PushMessageSender.SendMessage("/topics/class_" + psid + "_" + pcid, "الواجبات", "واجب - " + subject, false, "");

            // The bubble is shown at position 0 to match the newest-first order. It uses the
            // device's current time, not the server's.
            AlertsListListView.Children.Insert(0, new ChatBubble { mes = text, mdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm") + " | " + subject, type = "A" });
            NotFound.IsVisible = false;
            SendEditorGrows.Text = "";
            Send.IsEnabled = true;
        }

        void Alerts_OnAppearing(object sender, EventArgs e)
        {
            AlertsScrollView.ScrollToAsync(AlertsListListView, ScrollToPosition.End, false);
            ConentLayout.HeightRequest = MainScrollView.Height;
        }
    }
}
