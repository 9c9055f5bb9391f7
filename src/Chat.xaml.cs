/*
 * Shows and sends messages between two users. The constructor reads the cached JSON array in the
 * "chat" setting, sorts it by datetime and adds a bubble for each message between the pair.
 * Sending inserts a row through Services.Insert, pushes a notification, adds a bubble and puts the
 * message at the front of the cached JSON so the next load shows it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class Chat : ContentPage
    {
        private string mee;
        private string hee;
        private string chatText;
        private bool firstsend = true;
        public Chat(string me, string he)
        {
            InitializeComponent();
            mee = me;
            hee = he;
            
            string chat = Settings.GetSetting("chat");
            // With no cache the list stays empty and no scroll is scheduled.
            if (string.IsNullOrEmpty(chat)) return;
            chatText = chat;

            foreach (var jo in JArray.Parse(chatText).OrderBy(xx => DateTime.Parse(xx["datetime"].ToString())))
            {
                // Keeps messages in either direction between the two users.
                if ((jo["pfrom"].ToString() == me && jo["pto"].ToString() == he) || (jo["pfrom"].ToString() == he && jo["pto"].ToString() == me))
                {
                    // Sending stores DateTime.Now minus 10 hours, so this shift gives back the
                    // send time: sent at 14:00, stored 04:00, shown 14:00.
                    DateTime date = DateTime.Parse(jo["datetime"].ToString()).AddHours(10);
                    string type = "L";
                    if (jo["pfrom"].ToString() == me) type = "R";
                    ChatListView.Children.Add(new ChatBubble()
                    {
                        mes = jo["mes"].ToString(), mdate = date.ToString("dd/MM/yyyy HH:mm") + " | " + Func.TimeAgeText(date), type = type
                    });
                }
            }

            ScrollToEnd();
        }

        /// <summary>
        /// The delays let layout finish before MainLayout is sized to the scroll view and scrolled
        /// to the last bubble.
        /// </summary>
        public async void ScrollToEnd()
        {
            await Task.Delay(100);
            MainLayout.HeightRequest = MainScrollView.Height;
            await Task.Delay(100);
            await ChatScrollView.ScrollToAsync(ChatListView, ScrollToPosition.End, false);
        }

        private static string SqlEscape(string value) => value?.Replace("'", "''");

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslashes added for quotes
        /// are not doubled again.
        /// </summary>
        private static string JsonEscape(string value) => value?.Replace("\\", "\\\\").Replace("'", "\\'");

        private async void Send_OnClicked(object sender, EventArgs e)
        {
            if(string.IsNullOrEmpty(SendEditorGrows.Text)) return;
            // Stays disabled until the insert finishes, which blocks double sends; both outcomes
            // enable it again.
            Send.IsEnabled = false;
            string ssid = Settings.GetJsonSubSetting("school", "ssid");
            bool done = await Services.Insert($"INSERT INTO chat (sid, pfrom, pto,mes) VALUES ( '{SqlEscape(ssid)}', '{SqlEscape(mee)}', '{SqlEscape(hee)}', '{SqlEscape(SendEditorGrows.Text.Trim())}')");
            if (!done)
            {
                await DisplayAlert("المراسلة", "فشل الإرسال", "OK");
                Send.IsEnabled = true;
                return;
            }
            //SendPush
            PushMessageSender.SendMessage(Settings.GetJsonSubSettingWhere("abpupils", "token", "id", hee), "المراسلة", "رسالة");
            
            ChatListView.Children.Add(new ChatBubble()
            {
                mes = SendEditorGrows.Text.Trim(), mdate = "الآن", type = "R"
            });
            // The new object goes first and the old array loses its opening bracket: "[{a}]"
            // becomes "[{new},{a}]".
            if (!string.IsNullOrEmpty(chatText) && chatText != "[]")
                chatText = "[{'id':'1','sid':'" + ssid + "','pfrom':'" + mee + "','pto':'" + hee + "','mes':'" +
                           JsonEscape(SendEditorGrows.Text.Trim()) + "','datetime':'" +
                           DateTime.Now.AddHours(-10).ToString("yyyy-MM-dd HH:mm:ss") + "'}," +
                           chatText.Replace("[{", "{");
            else
                chatText = "[{'id':'1','sid':'" + ssid + "','pfrom':'" + mee + "','pto':'" + hee + "','mes':'" +
                           JsonEscape(SendEditorGrows.Text.Trim()) + "','datetime':'" +
                           DateTime.Now.AddHours(-10).ToString("yyyy-MM-dd HH:mm:ss") + "'}]";
            Settings.SetSetting("chat",chatText);
            SendEditorGrows.Text = "";
            Send.IsEnabled = true;
            await ChatScrollView.ScrollToAsync(ChatListView, ScrollToPosition.End, true);
        }
    }
}
