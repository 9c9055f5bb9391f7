/*
 * Builds the chat contact page. It fetches chat rows for the current school's ssid, saves them
 * through Services.GetAndSave, and then reads the stored "chat", "abpupils" and "sclasses"
 * settings to fill one shared ChatListItem list. Pupils with messages are added first, newest
 * conversation first, and the remaining pupils are appended without messages. The list view shows
 * only entries with messages until search text filters every entry by name. Tapping an entry marks
 * it as having messages and opens a Chat page for that pupil id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Ixtefen
{
	public partial class ChatList : ContentPage
	{
		public ChatList() {
            InitializeComponent();
            LoadChatListItems();
		}

        public async void LoadChatListItems() {
            Dictionary<string, string> tables = new Dictionary<string, string>();
            string ssid = Settings.GetJsonSubSetting("school", "ssid");
            // Single quotes are doubled so the ssid stays inside the quoted SQL literal, and a
            // null ssid becomes an empty string.
            tables.Add("chat", "Select * From chat Where sid = '" + (ssid ?? "").Replace("'", "''") + "'");
            await Services.GetAndSave(tables);
            LoadingLayout.IsVisible = false; MainL.IsVisible = true;
            string chatT = Settings.GetSetting("chat");
            if (!string.IsNullOrWhiteSpace(chatT)) {
                foreach (JToken item in JArray.Parse(chatT).OrderByDescending(x => x["datetime"]).ToList()) {
                    // The partner is whichever side is not "A".
                    string targ = item["pfrom"].ToString() == "A" ? item["pto"].ToString() : item["pfrom"].ToString();
                    if (!ChatListItems.Any(x => x.pid == targ)) {
                        string tname = Settings.GetJsonSubSettingWhere("abpupils", "namee", "id", targ);
                        string tcid = Settings.GetJsonSubSettingWhere("abpupils", "cid", "id", targ);
                        string tclass = Settings.GetJsonSubSettingWhere("sclasses", "namee", "id2", tcid);
                        // A pupil whose name or class lookup returns null is skipped. The
                        // timestamp is shifted by 10 hours before TimeAgeText. The alert is shown
                        // when the latest message went to "A".
                        if (tname != null && tclass != null) ChatListItems.Add(new ChatListItem() { pname = tname, pclass = tclass + " | " + Func.TimeAgeText(DateTime.Parse(item["datetime"].ToString()).AddHours(10)), pid = targ, hasMesseges = true, showpalert = item["pto"].ToString() == "A" });
                    }
                }
            }
            string abpupilsT = Settings.GetSetting("abpupils");
            // An empty "abpupils" setting returns before ItemsSource is assigned, so the list view
            // stays unbound.
            if (abpupilsT == "") return;
            if (!string.IsNullOrWhiteSpace(abpupilsT)) {
                foreach (JToken item in JArray.Parse(abpupilsT).ToList()) {
                    if (!ChatListItems.Any(x => x.pid == item["id"].ToString())) {
                        string tclass = Settings.GetJsonSubSettingWhere("sclasses", "namee", "id2", item["cid"].ToString());
                        ChatListItems.Add(new ChatListItem() { pname = item["namee"].ToString(), pclass = tclass, pid = item["id"].ToString(), hasMesseges = false, showpalert=false });
                    }
                }
            }
            ContactList.ItemsSource = GetChatListItems("");
        }
		private async void ChatListItem_OnClicked(object sender, EventArgs eventArgs)
		{
			await Navigation.PushAsync(new Chat("A",((ChatListItem)sender).pid) {Title=((ChatListItem)sender).pname});
		}

        /// <summary>
        /// The list is filled by LoadChatListItems, changed by the tap handler, and read by every
        /// filter.
        /// </summary>
        List<ChatListItem> ChatListItems = new List<ChatListItem>();

        public class ChatListItem
        {
            public string pname { set; get; }
            public string pid { set; get; }
            public string pclass { set; get; }
            public bool hasMesseges { set; get; }
            public bool showpalert { set; get; }
        }
        /// <summary>
        /// Name matching uses string.Contains, so it is case-sensitive: "Al" matches "Ali" but not
        /// "ali".
        /// </summary>
        private IEnumerable<ChatListItem> GetChatListItems(string filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText)) {
                return ChatListItems.Where(x=>x.hasMesseges == true);
            }

            return ChatListItems.Where(x => x.pname.Contains(filterText));
        }

        private void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(e.NewTextValue))
            {
                GetChatListItems("");
            }

            ContactList.ItemsSource = GetChatListItems(e.NewTextValue);
        }

        private async void ContactList_OnItemTapped(object sender, ItemTappedEventArgs e)
        {
            ChatListItem contact = e.Item as ChatListItem;
            // Marking the tapped entry keeps it in the unfiltered list after the chat page closes.
            ChatListItems.FirstOrDefault(x => x.pid == contact.pid).hasMesseges = true;
            await Navigation.PushAsync(new Chat("A",contact.pid){ Title=contact.pname});
            if (string.IsNullOrWhiteSpace(SearchBar.Text))
            {
                GetChatListItems("");
            }

            // This runs after PushAsync completes, so the list is rebound with the updated flag.
            ContactList.ItemsSource = GetChatListItems(SearchBar.Text);
        }

        private void ContactList_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection removes the row highlight after each tap.
            ContactList.SelectedItem = null;
        }

        private void ChatList_OnAppearing(object sender, EventArgs e)
        {
            
        }

        private void ContactList_OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // Scrolls to each item as it becomes visible.
            ContactList.ScrollTo(e.Item, ScrollToPosition.End, false);
        }
    }
}
