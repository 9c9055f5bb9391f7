/*
 * A page that shows a key-sorted list of string pairs parsed from the stored "AllQText" setting,
 * and filters it as the user types. The constructor parses whatever text is already stored. The
 * toolbar button downloads fresh text for the saved activation value, stores it in the same
 * setting and parses it again. TextToList fills QLlist and the count label. DoSearch rebinds the
 * list view to a filtered copy of QLlist, or back to QLlist itself.
 */
namespace Ixtefen {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Newtonsoft.Json;
    using Xamarin.Forms;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class GeneralRegister : global::Xamarin.Forms.ContentPage {
        
        private string _url = "";
        
        private string _nextLink = "";
        
        //متغير الطلاب
        private List<KeyValuePair<string, string>> QLlist = new List<KeyValuePair<string, string>>();
        
        //المنشئ
        public GeneralRegister() {
            this.InitializeComponent();
            // Parses any previously saved text, so the list can show before any download.
            this.TextToList();
            var toolbarItem = new ToolbarItem
            {
                Text = "تحديث",
                Order = ToolbarItemOrder.Primary,
                Priority = 1
            };
            toolbarItem.Clicked += (sender, args) =>
            {
                this.UpdateTextFromInternet();
            };
            this.ToolbarItems.Add(toolbarItem);

        }

        private async Task UpdateTextFromInternet()
        {
            MainCentents.IsVisible = false;
            LoadingLayout.IsVisible = true;
            // The download address is built from this value, so an empty one stops here with an
            // alert and the normal layout restored.
            var activation = Settings.GetJsonSubSetting("activation", "activation");
            if (string.IsNullOrEmpty(activation))
            {
                await DisplayAlert("تحديث", "تأكد من اتصال الانترنت وأعد تشغيل التطبيق مرة أخرى", "OK");
                MainCentents.IsVisible = true;
                LoadingLayout.IsVisible = false;
                return;
            }
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    // The address is Services.UrlGrFiles followed by the activation value and
                    // ".txt".
                    var QText = await wc.DownloadStringTaskAsync(Services.UrlGrFiles + activation + ".txt");
                    // The text is saved before TextToList runs because TextToList reads it back
                    // from the setting, not from this variable.
                    Settings.SetSetting("AllQText", QText);
                    MainCentents.IsVisible = true;
                    LoadingLayout.IsVisible = false;
                    this.TextToList();
                }
            }
            catch (Exception e)
            {
                await DisplayAlert("تحديث", "تأكد من اتصال الانترنت وأعد تشغيل التطبيق مرة أخرى", "OK");
                MainCentents.IsVisible = true;
                LoadingLayout.IsVisible = false;
                return;
            }
            
        }

        //تحويل النص الى قائمة
        private void TextToList()
        {
            var TmpText = Settings.GetSetting("AllQText");

            // With nothing stored, the list and the label keep their current contents.
            if (string.IsNullOrEmpty(TmpText))
                return;

            // Only the first '#' part holds entries, separated by '$', each split at '@' into key
            // and value. For example, "b@2$a@1#Title@" gives the pairs (b,2) and (a,1), sorted to
            // (a,1),(b,2), and the label "Title  |  العدد: 2".
            var AllQText = TmpText.Split('#');
            var QText = AllQText[0];
            this.QLlist.Clear();
            foreach (var kvstr in QText.Split('$'))
            {
                var kv = kvstr.Split('@');
                this.QLlist.Add(new KeyValuePair<string, string>(kv[0], kv[1]));
            }
            // Sorting replaces QLlist with a new list, so the view is bound afterwards to the
            // sorted copy.
            this.QLlist = this.QLlist.OrderBy(x => x.Key).ToList();
            this.QListView.ItemsSource = this.QLlist;
            this.NummLabel.Text = AllQText[1].Replace("@", "") + "  |  العدد: " + this.QLlist.Count;
        }


        #region البحث


        private void SearchBar_OnSearchButtonPressed(object sender, EventArgs e)
        {
        }

        private void QListView_OnItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // Clearing the selection keeps a tapped row from staying highlighted.
            QListView.SelectedItem = null;
        }
        private async void SearchBar_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            await this.DoSearch(e.NewTextValue);
        }

        private async Task DoSearch(string NewTextValue)
        {
            // A blank or whitespace-only query shows the full unfiltered list again.
            if (!string.IsNullOrWhiteSpace(NewTextValue))
            {
                // With the switch off, a pair matches when its key or value starts with the query.
                // With the switch on, a match anywhere inside counts.
                if (QSwitch.IsToggled==false)
                {
                    List<KeyValuePair<string, string>> FLlist = this.QLlist.Where(x =>
                        this.UnifyText(x.Key).StartsWith(this.UnifyText(NewTextValue)) ||
                        this.UnifyText(x.Value).StartsWith(this.UnifyText(NewTextValue))
                    ).ToList();
                    this.QListView.ItemsSource = FLlist;
                }
                else
                {
                    List<KeyValuePair<string, string>> FLlist = this.QLlist.Where(x =>
                        this.UnifyText(x.Key).Contains(this.UnifyText(NewTextValue)) ||
                        this.UnifyText(x.Value).Contains(this.UnifyText(NewTextValue))
                    ).ToList();
                    this.QListView.ItemsSource = FLlist;
                }
            }
            else
            {
                this.QListView.ItemsSource = this.QLlist;
            }
        }
        
        //توحيد النص
        private string UnifyText(string text1)
        {
            // Both the list text and the query pass through this. As a result, أ and إ match a
            // bare ا, and "عبد ال" matches "عبدال".
            return text1
                .Replace("أ", "ا")
                .Replace("إ", "ا")
                .Replace("عبد ال", "عبدال");
        }

        #endregion
    }
}
