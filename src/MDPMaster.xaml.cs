/*
 * Builds the side menu for a master-detail app and turns each menu tap into a new detail page. The
 * constructor reads the stored login type to choose which menu groups stay visible and what the
 * header shows. It then checks App.ExtrasTitle for keywords and opens the matching page at once.
 * Every handler ends in LoadPage, which swaps the detail page and closes the menu. The teacher
 * handlers first build lists from stored JSON settings so the user can pick a subject and class.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MDPMaster : ContentPage
    {
        public MDPMaster()
        {
            InitializeComponent();
            // Each login type hides the other menu groups. Type 0 gets a fixed header, type 1
            // takes the name from the teacherlogin setting, and type 2 uses the first entry of the
            // pupildata JSON array. Any other value hides nothing and leaves the header unchanged.
            string loginType = Settings.GetSetting("LoginType");
            if (loginType == "0")
            {
                pStackLayout.IsVisible = false;
                tStackLayout.IsVisible = false;
                TitleLabel.Text = "المدير";
            }
            else if (loginType == "1")
            {
                ModerStackLayout.IsVisible = false;
                pStackLayout.IsVisible = false;
                string tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
                TitleLabel.Text = tname;
            }
            else if (loginType == "2")
            {
                ModerStackLayout.IsVisible = false;
                tStackLayout.IsVisible = false;
                JArray j = JArray.Parse(Settings.GetSetting("pupildata"));
                string pname = j[0]["namee"].ToString();
                TitleLabel.Text = pname;
            }
            // The checks are independent, so one title can match several keywords. Each match
            // calls LoadPage, so the last matching page ends up as the detail. Both absence
            // keywords open the same pAbsence page.
            if (App.ExtrasTitle != null)
            {
                if (App.ExtrasTitle.Contains("تنبيه عام"))
                {
                    Alerts_OnTapped(this,new EventArgs());
                }
                if (App.ExtrasTitle.Contains("تقييم"))
                {
                    pEval_OnTapped(this, new EventArgs());
                }
                if (App.ExtrasTitle.Contains("درجات"))
                {
                    Deg_OnTapped(this, new EventArgs());
                }
                if (App.ExtrasTitle.Contains("رسالة"))
                {
                    pMesseging_OnTapped(this, new EventArgs());
                }
                if (App.ExtrasTitle.Contains("واجب"))
                {
                    pHomeWork_OnTapped(this, new EventArgs());
                }
                if (App.ExtrasTitle.Contains("غائب"))
                {
                    pAbsence_OnTapped(this, new EventArgs());
                }
                if (App.ExtrasTitle.Contains("مجاز"))
                {
                    pAbsence_OnTapped(this, new EventArgs());
                }
            }
        }
        /// <summary>
        /// Relies on the application's MainPage being a MasterDetailPage. Wrapping the page in a
        /// NavigationPage gives it a title bar, and clearing IsPresented hides the menu after the
        /// swap.
        /// </summary>
        public void LoadPage(Page page)
        {
            var masterDetailPage = (MasterDetailPage)Application.Current.MainPage;
            masterDetailPage.Detail = new NavigationPage(page);
            masterDetailPage.IsPresented = false;
        }
        private async void Absence_OnTapped(object sender, EventArgs e)
        {
            string sclasses = await Settings.aGetSetting("sclasses");
            if (sclasses != null)
            {
                // Entries whose id2 contains "#e" are dropped before the names are listed. The
                // kept tokens stay in the same order as pclasses, so a name's index also finds its
                // JSON entry.
                List<JToken> json = JArray.Parse(sclasses).Where(w => !w["id2"].ToString().Contains("#e")).ToList();
                List<string> pclasses = new List<string>();
                foreach (var post in json)
                {
                    pclasses.Add(post["namee"].ToString());
                }
                if (pclasses.Count > 0)
                {
                    var action = await DisplayActionSheet("أختر الشعبة", "إلغاء", null, pclasses.ToArray());
                    // DisplayActionSheet returns the cancel text when cancel is pressed, and null
                    // when the sheet is dismissed.
                    if (action == null || action == "إلغاء")
                    {
                        return;
                    }
                    // IndexOf returns the first match. If two classes share a name, the first one
                    // is always opened.
                    var jtoken = json[pclasses.IndexOf(action)];
                    // The page receives the whole class token plus the AbsDatePicker control, and
                    // the chosen class name becomes its title.
                    LoadPage(new Absence(jtoken, AbsDatePicker) { Title = action });
                }
                else
                {
                    await DisplayAlert("غيابات", "لا يوجد شعب", "OK");
                }
            }
            else
            {
                await DisplayAlert("غيابات", "لا يوجد شعب", "OK");
            }
            
        }
        private async void Messeging_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new ChatList { Title = "المراسلة" });
        }
        private async void Alerts_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new Alerts() {Title = "التنبيهات العامة"});
        }
        private async void Logout_OnClicked(object sender, EventArgs e)
        {
            var v = await DisplayAlert("تسجيل الخروج", "هل تريد الخروج حقاً", "نعم", "رجوع");
            if (v)
            {
                // Clearing LoginType means none of the constructor's login branches apply on the
                // next start. The root page is replaced, not pushed, so the menu page is
                // discarded.
                Settings.SetSetting("LoginType", "");
                var detailPage2 = new Login {Title = "تسجيل الدخول"};
                Device.BeginInvokeOnMainThread(() =>
                {
                    Application.Current.MainPage = detailPage2;
                });
            }
        }
        private async void Deg_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new Deg() { Title = "الدرجات" });
        }
        private async void pMesseging_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new pChat() { Title = "المراسلة" });
        }
        private async void pAbsence_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new pAbsence() { Title = "الغيابات والإجازات" });
        }
        private async void Eval_OnTapped(object sender, EventArgs e)
        {
            string tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            string tclasses = Settings.GetSetting("tclasses");
            string tsubj = Settings.GetSetting("tsubj");
            // Only a null setting leads to the alert. An empty array still opens a sheet that
            // offers nothing but cancel.
            if (tsubj != null && tclasses != null)
            {
                List<string> ttclasses = new List<string>();
                List<string> ttcid = new List<string>();
                List<string> ttsid = new List<string>();
                JArray json = JArray.Parse(tsubj);
                foreach (var post in json)
                {
                    // Only subjects whose teacher field equals the logged-in teacher's name are
                    // listed. Each one is labelled "subject | class", with the class name looked
                    // up in tclasses where id2 equals the subject's cid.
                    if (post["teacher"].ToString() == tname)
                    {
                        string tcname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2", post["cid"].ToString());
                        // The three lists grow together, so the same index gives the label, the
                        // class id and the subject id.
                        ttclasses.Add(post["namee"].ToString() + " | " + tcname);
                        ttcid.Add(post["cid"].ToString());
                        ttsid.Add(post["id2"].ToString());
                    }
                }
                var action = await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action == null || action == "إلغاء")
                {
                    return;
                }
                // The class id and subject id are found through the chosen label's index. Two
                // identical labels resolve to the first pair.
                LoadPage(new Eval(ttcid[ttclasses.IndexOf(action)], 
                    ttsid[ttclasses.IndexOf(action)]) { Title = action });
            }
            else
            {
                await DisplayAlert("تقييم", "لا يوجد شعب خاصة بك", "OK");
            }
        }
        private async void HomeWork_OnTapped(object sender, EventArgs e)
        {
            string tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            // Same subject and class selection as Eval_OnTapped, but the sid from the teacher
            // login is passed on to HomeWork as well.
            string sid = Settings.GetJsonSubSetting("teacherlogin", "sid");
            string tclasses = Settings.GetSetting("tclasses");
            string tsubj = Settings.GetSetting("tsubj");
            if (tsubj != null && tclasses != null)
            {
                List<string> ttclasses = new List<string>();
                List<string> ttcid = new List<string>();
                List<string> ttsid = new List<string>();
                JArray json = JArray.Parse(tsubj);
                foreach (var post in json)
                {
                    if (post["teacher"].ToString() == tname)
                    {
                        string tcname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2", post["cid"].ToString());
                        ttclasses.Add(post["namee"].ToString() + " | " + tcname);
                        ttcid.Add(post["cid"].ToString());
                        ttsid.Add(post["id2"].ToString());
                    }
                }
                var action = await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action == null || action == "إلغاء")
                {
                    return;
                }
                LoadPage(new HomeWork(ttcid[ttclasses.IndexOf(action)], 
                    ttsid[ttclasses.IndexOf(action)], sid) { Title = action });
            }
            else
            {
                await DisplayAlert("واجبات", "لا يوجد شعب خاصة بك", "OK");
            }
        }
        private async void tDeg_OnTapped(object sender, EventArgs e)
        {
            string tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            string tclasses = Settings.GetSetting("tclasses");
            string tsubj = Settings.GetSetting("tsubj");
            string tterms = Settings.GetSetting("tterms");
            // The terms setting must also exist here, because the second sheet lists the terms of
            // the chosen class.
            if (tsubj != null && tclasses != null && tterms != null)
            {
                List<string> ttclasses = new List<string>();
                List<string> ttcid = new List<string>();
                List<string> ttsid = new List<string>();
                JArray json1 = JArray.Parse(tsubj);
                foreach (var post in json1)
                {
                    if (post["teacher"].ToString() == tname)
                    {
                        string tcname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2", post["cid"].ToString());
                        ttclasses.Add(post["namee"].ToString() + " | " + tcname);
                        ttcid.Add(post["cid"].ToString());
                        ttsid.Add(post["id2"].ToString());
                    }
                }
                var action1 = await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action1 == null || action1 == "إلغاء")
                {
                    return;
                }
                // The lists titles, sf and degs are parallel: the shown title, the sheet key
                // passed to DegSheet, and its maximum mark. The first entry always offers a new
                // monthly sheet out of 100.
                List<string> titles = new List<string>();
                List<string> sf = new List<string>();
                List<string> degs = new List<string>();
                titles.Add("شهري جديد");
                sf.Add("شهري");
                degs.Add("100");
                try
                {
                    var con = new SQLite.SQLiteConnection(Settings.DatabasePath, true);
                    // Saved grade sheets are SettingItem rows whose setName starts with
                    // "tdeg@classId@subjectId@". The trailing % makes it a prefix match.
                    var sheets = con.Query<SettingItem>("Select * From SettingItem where setName LIKE ?", "tdeg@" + ttcid[ttclasses.IndexOf(action1)] + "@" + ttsid[ttclasses.IndexOf(action1)] + "@%");
                    con.Close();
                    if (sheets.Count > 0)
                    {
                        for (int i = 0; i < sheets.Count; i++)
                        {
                            string suffix = sheets[i].setName.Replace("tdeg@" + ttcid[ttclasses.IndexOf(action1)] + "@" + ttsid[ttclasses.IndexOf(action1)] + "@", "");
                            // Only suffixes containing a bracket are listed. For example, the
                            // suffix "tmmdegQuiz(30)" is shown as "Quiz(30)", keeps the full
                            // suffix as its key, and gets a maximum mark of 30.
                            if (suffix.Contains("("))
                            {
                                titles.Add(suffix.Replace("tmmdeg", ""));
                                sf.Add(suffix);
                                const string toFirstBracket = "(";
                                const string toSecondBracket = ")";
                                int start = suffix.IndexOf(toFirstBracket, StringComparison.Ordinal) + toFirstBracket.Length;
                                // The closing bracket is searched for after the opening one. If no
                                // closing bracket follows, end is -1 and Substring throws, which
                                // the catch below reports.
                                int end = suffix.IndexOf(toSecondBracket, start, StringComparison.Ordinal);
                                string text = suffix.Substring(start, end - start);
                                degs.Add(text);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A database error is shown but does not stop the handler. Whatever was
                    // gathered so far is kept, and the term entries are still added.
                    await DisplayAlert("إدخال", ex.Message,"OK");
                }
                var json = JArray.Parse(tterms);
                foreach (var post in json)
                {
                    // Only terms whose cid matches the chosen class are added. Each supplies its
                    // name, its id2 as the key and its deg as the maximum mark.
                    if (post["cid"].ToString() == ttcid[ttclasses.IndexOf(action1)])
                    {
                        titles.Add(post["namee"].ToString());
                        sf.Add(post["id2"].ToString());
                        degs.Add(post["deg"].ToString());
                    }
                }
                var action = await DisplayActionSheet("إختر الفصل", "إلغاء", null, titles.ToArray());
                if (action == null || action == "إلغاء")
                {
                    return;
                }
                // The maximum mark is parsed with Convert.ToInt32, so each deg value must be an
                // integer string. In the page title, "|" in both choices becomes " - ", so "Math |
                // 3A" and "Quiz(30)" give "Math - 3A | Quiz(30)".
                LoadPage(new DegSheet(ttcid[ttclasses.IndexOf(action1)], ttsid[ttclasses.IndexOf(action1)], 
                    sf[titles.IndexOf(action)],Convert.ToInt32(degs[titles.IndexOf(action)])) { Title = action1.Replace("|"," - ")+" | " + action.Replace("|", " - ") });
            }
            else
            {
                await DisplayAlert("إدخال درجات", "لا يوجد شعب خاصة بك", "OK");
            }
        }
        private async void pEval_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new pEval() { Title = "التقييم" });
        }
        private async void pHomeWork_OnTapped(object sender, EventArgs e)
        {
            // The list is opened with empty class, subject and sid arguments, unlike the teacher
            // path in HomeWork_OnTapped.
            LoadPage(new HomeWork("", "", "") { Title = "الواجبات" });
        }
        private async void Home_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new Home() { Title = "التبليغات" });
        }
        private async void About_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new about() { Title = "حول المدرسة" });
        }

        private void GeneralNotes_OnTapped(object sender, EventArgs e)
        {
            LoadPage(new GeneralRegister() { Title = "دليل القيود" });
        }
    }
}
