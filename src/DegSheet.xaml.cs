/*
 * Lets a teacher enter one degree per student of a class for a subject and term, stores the
 * degrees in local settings, and sends them to a remote updates table. The constructor filters the
 * stored student list by class id and pulls each student's earlier degree out of a saved
 * "@id|degree@" string. It then adds one DegSheetItem row per student, sorted by name. Rows report
 * edits through ChangedComplete, which writes the value back into fList and moves focus to the
 * next row. Save, send and delete each rebuild the settings key from pcid, psubjid and pterm, so
 * pterm has to be final before the key is built.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DegSheet
    {
        public dbAbsence myAbstable2;
        /// <summary>
        /// One entry per student in JSON order. Row edits write into it, and save and send
        /// serialize it.
        /// </summary>
        public System.Collections.Generic.List<DegItemsample> fList = new System.Collections.Generic.List<DegItemsample>();
        string pcid = "";
        string psubjid = "";
        string pterm = "";
        int pmax = 100;

        public DegSheet(string cid,string subjid,string term, int max)
        {
          
          InitializeComponent();
            // For any term other than this one the title area is hidden. TitleLayout's visibility
            // later decides whether save, send and delete build a custom term from the title.
            if (term != "شهري")
            {
                TitleLayout.IsVisible = false;
             
            }
            pcid = cid;
            psubjid = subjid;
            pterm = term;
            pmax = max;
            // Local key format is "tdeg@cid@subjid@term". A missing value leaves degreesjoined
            // empty, so every student starts blank.
            string degrees = Settings.GetSetting("tdeg@"+cid+"@"+ subjid+ "@"+term);

           
            string degreesjoined = "";
          
           
            if(degrees != null)
            {
                degreesjoined = degrees;
            }
            // Without stored student data the page stops here with no rows.
            if (Settings.GetSetting("tpdata") == null) { DisplayAlert("إدخال درجات", "لا يوجد طلاب", "OK"); return; }

            foreach (Newtonsoft.Json.Linq.JToken jToken in Newtonsoft.Json.Linq.JArray.Parse(Settings.GetSetting("tpdata")).Where(xx => xx["cid"].ToString() == cid))
            {
                // The trailing "|" keeps id 1 from matching "@12|".
                if (degreesjoined.Contains("@"+jToken["id"].ToString()+"|"))
                {
                   
                    string tst = "@" + jToken["id"].ToString() + "|";
                    // Example: for "@7|15@@9|@" and id 7, tst is "@7|", firstind is 3, the next
                    // "@" is at 5, so fin is "15".
                    int firstind = degreesjoined.IndexOf(tst) + tst.Length;
                    int secondind = degreesjoined.IndexOf("@",firstind);
                    string fin = (degreesjoined.Substring(firstind, secondind - firstind));
                    fList.Add(new DegItemsample() { degree = fin, pid = (int)jToken["id"], pname = jToken["namee"].ToString() });
                }
                else
                {
                    fList.Add(new DegItemsample() { degree = "", pid = (int)jToken["id"], pname = jToken["namee"].ToString() });
                }
            }
            try
            {
                if (fList.Count == 0) {
                  
                    DisplayAlert("إدخال درجات", "لا يوجد طلاب", "OK"); ToolbarItems.Clear(); return;
                }
            }
            catch (Exception ex)
            {
                DisplayAlert(ex.Message, ex.StackTrace, "ok");
            }
           

            // Rows are built in name order, not fList order, so later lookups go by pid rather
            // than position.
            foreach (DegItemsample x in fList.OrderBy(x=>x.pname))
            {
                DegSheetItem item = new DegSheetItem() { Max = max, pid = x.pid, pname = x.pname,degree=x.degree };
                item.ChangedComplete += item_ChangedComplete; AbsListView.Children.Add(item);
            }
        }

        void item_ChangedComplete(object sender, System.EventArgs e)
        {
            // The entry is found by pid. If pids repeat, only the last matching entry is updated.
            fList.FindLast(x=>x.pid == ((DegSheetItem)sender).pid).degree = ((DegSheetItem)sender).degree;
            // Focus moves to the next row. The last row keeps focus.
            if (AbsListView.Children.IndexOf((DegSheetItem)sender)  < (AbsListView.Children.Count - 1))
            {
                ((DegSheetItem)(AbsListView.Children[AbsListView.Children.IndexOf((DegSheetItem)sender) + 1])).FocusDeg();
            }
        }

        private async void Save_OnClicked(object sender, System.EventArgs e)
        {
            if (TitleLayout.IsVisible && string.IsNullOrWhiteSpace( TitlEntry.Text))
            {
                await DisplayAlert("إدخال درجات", "أدخل العنوان", "OK");
                return;
            }
            if(TitleLayout.IsVisible)
            {
                // A custom term becomes the title with parentheses removed, plus " (max)tmmdeg".
                // For example, "Quiz" with 20 gives "Quiz (20)tmmdeg". Stripping the title's own
                // parentheses leaves the max wrapper as the only pair.
                pterm = TitlEntry.Text.Trim().Replace(")","").Replace("(", "")+ " (" +DegEntry.Text +")tmmdeg" ;  
            }
            string tobesent = "";
            foreach (DegItemsample x in fList)
            {
                // Each entry is "@pid|degree@", for example "@7|15@@9|@". The constructor's
                // parsing relies on the closing "@".
                tobesent = tobesent + "@" + x.pid + "|" + x.degree + "@";
            }
            // Save only writes locally and sends nothing.
            Settings.SetSetting("tdeg@" +pcid+ "@"+ psubjid + "@"+pterm, tobesent);
            await DisplayAlert("حفظ", "تم الحفظ", "OK");
        }

        private async void MenuItem_OnClicked(object sender, System.EventArgs e)
        {
            string tag = "tdeg@";
            if (TitleLayout.IsVisible && string.IsNullOrWhiteSpace(TitlEntry.Text))
            {
                await DisplayAlert("إدخال درجات", "أدخل العنوان", "OK");
                return;
            }
            if(TitleLayout.IsVisible)
            {
                pterm = TitlEntry.Text.Trim().Replace(")", "").Replace("(", "") + " (" + DegEntry.Text + ")tmmdeg";
                // Custom terms go out under the "tmdeg@" tag, whether the title was just typed or
                // the sheet was reopened with the tmmdeg marker.
                tag = "tmdeg@";
            }
            else if (pterm.Contains("tmmdeg"))
            {
                tag = "tmdeg@";
            }
            string tobesent = "";
            foreach (DegItemsample x in fList)
            {
                tobesent = tobesent + "@" + x.pid + "|" + x.degree + "@";
            }


            // The local copy is written before sending, so it is kept even when the send fails.
            Settings.SetSetting("tdeg@" + pcid + "@" + psubjid + "@" + pterm, tobesent);

            string ntitle = "درجات - " + Title.Replace("شهري", TitlEntry.Text);
            // The remote key drops the tmmdeg marker but keeps the "(max)" part.
            string nkey = tag +pcid+"@"+psubjid+"@"+pterm.Replace("tmmdeg","");
            string ssid = Settings.GetJsonSubSetting("teacherlogin", "sid");

            // Upsert keyed on the table's unique key. A resend replaces title and value and
            // refreshes datetime. Text values pass through SqlText.
            bool suc = await Services.Insert("INSERT INTO updates (title, ukey, value, sid) VALUES ( '" + SqlText(ntitle) + "', '" + SqlText(nkey) + "', '" + SqlText(tobesent) + "', '" + SqlText(ssid) + "')  ON DUPLICATE KEY UPDATE title = VALUES(title), value = VALUES(value), datetime=NOW()", "", "");
            if (suc == false)
            {
                await DisplayAlert("إدخال درجات", "فشل الإرسال", "OK");
                return;
            }
            // A push message goes to the class topic only for custom-titled sheets, whether just
            // typed or with parentheses in the page title.
            if (TitleLayout.IsVisible == true || (Title.Contains("(")&&Title.Contains(")")))
            {
                PushMessageSender.SendMessage("/topics/class_" +ssid+"_" + pcid, "الدرجات", "درجات - "+ TitlEntry.Text, false, "");
            }
            await DisplayAlert("إدخال درجات", "تم الإرسال", "OK");
        }

        public static bool IsNumeric(string s)
        {
            // Returns true for an empty string and false for signs or decimal points. The caller
            // checks for empty text first.
            return s.All(char.IsDigit);
        }

        private static string SqlText(string value)
        {
            if (value == null)
            {
                return value;
            }
            // Backslashes and single quotes are doubled for SQL string literals. Null is returned
            // unchanged.
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        private void DegEntry_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // A new numeric max is applied to every row.
            if (DegEntry.Text.Trim() != "" && IsNumeric(DegEntry.Text))
            {
                foreach (var x in AbsListView.Children)
                {
                    ((DegSheetItem)x).Max = Convert.ToInt32(DegEntry.Text);
                }
               
            }
        }

        private async void Delete_OnClicked(object sender, EventArgs e)
        {
            // Nothing is changed unless the user confirms.
            bool sure = await DisplayAlert("درجات", "هل أنت متأكد من الحذف؟", "نعم", "لا");
            if (sure == false) { return; }
            string tag = "tdeg@";
            if (TitleLayout.IsVisible && string.IsNullOrWhiteSpace(TitlEntry.Text))
            {
                await DisplayAlert("إدخال درجات", "أدخل العنوان", "OK");
                return;
            }
            if(TitleLayout.IsVisible)
            {
                pterm = TitlEntry.Text.Trim().Replace(")", "").Replace("(", "") + " (" + DegEntry.Text + ")tmmdeg";
                tag = "tmdeg@";
            }
            else if (pterm.Contains("tmmdeg"))
            {
                tag = "tmdeg@";
            }
            string nkey = tag + pcid + "@" + psubjid + "@" + pterm.Replace("tmmdeg","");
            string ssid = Settings.GetJsonSubSetting("teacherlogin", "sid");
            // Removes the remote row matching this key and teacher sid.
            bool suc = await Services.Insert("delete from updates where ukey = '"+SqlText(nkey) + "' and sid = '"+SqlText(ssid)+"'", "", "");
            if (suc == false)
            {
                await DisplayAlert("درجات", "فشل الحذف", "OK");
                return;
            }
            // The local copy is deleted only after the remote delete succeeds.
            Settings.DeleteSetting("tdeg@" + pcid + "@" + psubjid + "@" + pterm);
            await DisplayAlert("درجات", "تم الحذف", "OK");

        }
    }
}
