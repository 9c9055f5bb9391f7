/*
 * Shows the chat between the logged-in pupil and recipient "A". It loads the cached history from
 * the "pchat" setting, renders it as bubbles and scrolls to the end. Sending inserts a row through
 * Services.Insert. Only after that succeeds does it add a bubble and append the message to the
 * cached JSON. Both steps share chatText, so GetChatData must fill it before a send can extend the
 * history.
 */
using System;
using System.Linq;
using PCLStorage;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using Plugin.Media;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class pChat : ContentPage
	{
        /// <summary>
        /// mee is the pupil id from the login setting and hee the recipient; they fill the pfrom
        /// and pto columns.
        /// </summary>
        private string mee, hee;
        private bool firstsend = true;
        private string chatText;

        public pChat()
		{
			InitializeComponent ();
            mee = Settings.GetJsonSubSetting("pupillogin", "id");
            hee = "A";

            GetChatData();
		}

        /// <summary>
        /// Doubles single quotes so a value fits inside a single-quoted SQL literal: O'Neil becomes
        /// O''Neil.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Backslashes are escaped first so the ones added before quotes are not doubled again.
        /// </summary>
        private static string JsonEscape(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Waits before sizing MainLayout to the scroll view's height and again before scrolling to
        /// the last bubble; callers do not await it.
        /// </summary>
        public async void ScrollToEnd() {
            await Task.Delay(100);
            MainLayout.HeightRequest = MainScrollView.Height;
            await Task.Delay(100);
            await ChatScrollView.ScrollToAsync(ChatListView, ScrollToPosition.End, false);
        }

        public async Task GetChatData()
        {
            chatText = Settings.GetSetting("pchat");
            
            if (chatText != "" && chatText != "[]") {
                // Sorting by the datetime field makes the cached order irrelevant.
                foreach (var child in JArray.Parse(chatText).OrderBy(xx => DateTime.Parse(xx["datetime"].ToString())))
                {
                    // Sends store the time ten hours earlier, so adding ten restores it: sent at
                    // 14:30, stored as 04:30, shown as 14:30.
                    DateTime d = DateTime.Parse(child["datetime"].ToString()).AddHours(10);
                    var t = "L";
                    if (child["pfrom"].ToString() == mee) {
                        t = "R";
                    }

                    ChatListView.Children.Add(new ChatBubble
                    {
                        mes = child["mes"].ToString(),
                        mdate = d.ToString("dd/MM/yyyy HH:mm"),
                        type = t
                    });
                }
            }

            ScrollToEnd();
        }

        async void Send_OnClicked(object sender, System.EventArgs e)
        {
            if (string.IsNullOrEmpty(SendEditorGrows.Text))
            {
                return;
            }

            // Stays disabled until the insert finishes, so a second tap cannot insert the message
            // twice.
            Send.IsEnabled = false;

            string ssid = Settings.GetJsonSubSetting("pupillogin", "sid");

            if (
                    !(await Services.Insert("INSERT INTO chat (sid, pfrom, pto,mes) VALUES " +
                                              "( '" + SqlEscape(ssid) + "', '" + SqlEscape(mee) + "', '" + SqlEscape(hee) + "', '" + SqlEscape(SendEditorGrows.Text.Trim()) + "')", "", "")))
            {
                await DisplayAlert("مراسلة", "فشل الإرسال", "OK");
                Send.IsEnabled = true;
                return;
            }

            ChatListView.Children.Add(new ChatBubble { mes = SendEditorGrows.Text.Trim(), mdate = DateTime.Now.ToString("dd/MM/yyyy HH:mm"), type = "R"});

            // Turning "}]" into "}" lets the new object follow before a closing "]": "[{a}]"
            // becomes "[{a},{new}]".
            if (chatText != "" && chatText != "[]")
            {
                chatText = chatText.Replace("}]", "}") + ",{'id':'1','sid':'" + ssid + "','pfrom':'" + mee +
                            "','pto':'" + hee + "','mes':'" + JsonEscape(SendEditorGrows.Text.Trim()) + "','datetime':'" + DateTime.Now.AddHours(-10).ToString("yyyy-MM-dd HH:mm:ss") + "'}]";
            }
            else{
                chatText = "[{'id':'1','sid':'" + ssid + "','pfrom':'" + mee +
                            "','pto':'" + hee + "','mes':'" + JsonEscape(SendEditorGrows.Text.Trim()) + "','datetime':'" + DateTime.Now.AddHours(-10).ToString("yyyy-MM-dd HH:mm:ss") + "'}]";
            }

            Settings.SetSetting("pchat", chatText);

            SendEditorGrows.Text = "";

            Send.IsEnabled = true;
            await ChatScrollView.ScrollToAsync(ChatListView, ScrollToPosition.End, true);
        }
	}
}
