/*
 * Builds the home menu shown after login. The constructor reads the LoginType setting, leaves one
 * of three panels visible (ModerStackLayout for "0", tStackLayout for "1", pStackLayout for "2")
 * and loads that panel's icons. Each tap handler then pushes a page onto the navigation stack. The
 * state the handlers share lives in Settings: stored JSON arrays (sclasses, tsubj, tclasses,
 * tterms) and the teacherlogin record are turned into action-sheet choices, and the picked label
 * is mapped back to ids by its position in parallel lists. Logging out clears LoginType and
 * replaces the root page with Login.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Main : ContentPage
    {
        public Main()
        {
            InitializeComponent();
            // LoginType is compared as a string; a value other than "0", "1" or "2" hides no panel
            // here and loads only the about icon below.
            var login = Settings.GetSetting("LoginType");
            if (login == "0")
            {
                pStackLayout.IsVisible = false;
                tStackLayout.IsVisible = false;
	            Image1.Source = ImageSource.FromFile("absence.png");
	            Image2.Source = ImageSource.FromFile("chat.png");
	            Image3.Source = ImageSource.FromFile("alert.png");
            }
            else if(login == "1")
            {
                ModerStackLayout.IsVisible = false;
	            pStackLayout.IsVisible = false;
	            Image10.Source = ImageSource.FromFile("deg.png");
	            Image11.Source = ImageSource.FromFile("eval.png");
	            Image12.Source = ImageSource.FromFile("hw.png");
	            Image13.Source = ImageSource.FromFile("alert.png");
            }
            else if (login == "2")
            {
                ModerStackLayout.IsVisible = false;
	            tStackLayout.IsVisible = false;
                Image4.Source = ImageSource.FromFile("deg.png");
                Image5.Source = ImageSource.FromFile("eval.png");
                Image6.Source = ImageSource.FromFile("hw.png");
                Image7.Source = ImageSource.FromFile("absence.png");
                Image8.Source = ImageSource.FromFile("alert.png");
                Image9.Source = ImageSource.FromFile("chat.png");
            }

            // The about icon is set for every login type, outside the branches.
            Image14.Source = ImageSource.FromFile("about.png");
        }

        private async void Absence_OnTapped(object sender, EventArgs e)
        {
            // The awaited setting can be null when no class list is stored, which leads to the
            // alert in the else branch.
            var s = await Settings.aGetSetting("sclasses");
            if (s != null)
            {
                // Entries whose id2 contains "#e" are dropped first, and json keeps the same order
                // as pclasses, so an index into one fits the other.
                var json = JArray.Parse(s).Where(w => !w["id2"].ToString().Contains("#e")).ToList();
                var pclasses = new List<string>();
                foreach (var p in json)
                {
                    pclasses.Add(p["namee"].ToString());
                }

                if (pclasses.Count > 0)
                {
                    var action =
                        await DisplayActionSheet("أختر الشعبة", "إلغاء", null, pclasses.ToArray());
                    if (action == null || action == "إلغاء")
                            return;
                    // IndexOf returns the first match, so with two classes of the same name the
                    // first one's JSON entry is opened.
                    var x = json[pclasses.IndexOf(action)];

                    await Navigation.PushAsync(new Absence(x, AbsDatePicker)
                        {Title = action});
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
            await Navigation.PushAsync(new ChatList() { Title = "المراسلة"});

        }

        private async void Alerts_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Alerts() { Title = "التنبيهات العامة" });

        }

        /// <summary>
        /// Asks for confirmation first; declining leaves everything unchanged.
        /// </summary>
        private async void Logout_OnClicked(object sender, EventArgs e)
        {
            var s = await DisplayAlert("تسجيل الخروج", "هل تريد الخروج حقاً", "نعم", "رجوع");
            {
                if (s)
                {
                    // LoginType becomes an empty string, so it no longer matches any constructor
                    // branch. The root page is replaced rather than pushed, which discards this
                    // menu's navigation stack.
                    Settings.SetSetting("LoginType", "");
                    var detailPage2 = new Login { Title = "تسجيل الدخول" };
                    Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = detailPage2);
                }
            }
        }

        private async void Deg_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Deg() { Title = "الدرجات" });
        }

        private async void pMesseging_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pChat() { Title = "المراسلة" });
        }

        private async void pAbsence_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pAbsence() { Title = "الغيابات والإجازات" });
        }

        private async void Eval_OnTapped(object sender, EventArgs e)
        {
            // The teacher's name from the teacherlogin JSON record is matched against each tsubj
            // entry's teacher field, keeping only this teacher's entries.
            var tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            var tclasses = Settings.GetSetting("tclasses");
            var tsubj = Settings.GetSetting("tsubj");
            if (tsubj != null && tclasses != null )
            {
                // Three parallel lists share one index: the label, the cid and the entry's id2.
                // The label joins the entry's namee with the class namee, e.g. "Math" in class
                // "5A" gives "Math | 5A".
                var ttclasses = new List<string>();
                var ttcid = new List<string>();
                var ttsid = new List<string>();
                var json = JArray.Parse(tsubj);
                foreach (var x in json)
                {
                    if (x["teacher"].ToString() == tname)
                    {
                        // Each matching entry does an awaited lookup in tclasses for the row whose
                        // id2 equals the entry's cid.
                        var cname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2", x["cid"].ToString());
                        ttclasses.Add(x["namee"] + " | " + cname);
                        ttcid.Add(x["cid"].ToString());
                        ttsid.Add(x["id2"].ToString());
                    }
                }

                // If no entry matches the teacher, the sheet offers only the cancel button.
                var action =
                    await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action == null || action == "إلغاء")
                    return;
                // The chosen label is mapped back through IndexOf; identical labels resolve to the
                // first pair of ids.
                await Navigation.PushAsync(new Eval(ttcid[ttclasses.IndexOf(action)],ttsid[ttclasses.IndexOf(action)])
                {
                    Title = action
                });
            }
            else
            {
                await DisplayAlert("تقييم", "لا يوجد شعب خاصة بك", "OK");

            }
        }

        private async void HomeWork_OnTapped(object sender, EventArgs e)
        {
            // Builds the same label, cid and id2 lists as Eval_OnTapped from tsubj and tclasses,
            // filtered by the logged-in teacher's name.
            var tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            var tclasses = Settings.GetSetting("tclasses");
            var tsubj = Settings.GetSetting("tsubj");
            if (tsubj != null && tclasses != null)
            {
                var ttclasses = new List<string>();
                var ttcid = new List<string>();
                var ttsid = new List<string>();
                var json = JArray.Parse(tsubj);
                foreach (var x in json)
                {
                    if (x["teacher"].ToString() == tname)
                    {
                        var cname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2", x["cid"].ToString());
                        ttclasses.Add(x["namee"] + " | " + cname);
                        ttcid.Add(x["cid"].ToString());
                        ttsid.Add(x["id2"].ToString());
                    }
                }

                var action =
                    await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action == null || action == "إلغاء")
                    return;
            }
            else
            {
                await DisplayAlert("تقييم", "لا يوجد شعب خاصة بك", "OK");

            }
        }
        private async void tDeg_OnTapped(object sender, EventArgs e)
        {
            var tname = Settings.GetJsonSubSetting("teacherlogin", "namee");
            var tclasses = Settings.GetSetting("tclasses");
            var tsubj = Settings.GetSetting("tsubj");
            // Unlike the other teacher handlers, this one also requires tterms, whose entries
            // supply extra choices for the picked class.
            var tterms = Settings.GetSetting("tterms");


            if (tsubj != null && tclasses != null && tterms != null)
            {
                var ttclasses = new List<string>();
                var ttcid = new List<string>();
                var ttsid = new List<string>();
                var json = JArray.Parse(tsubj);
                foreach (var x in json)
                {
                    if (x["teacher"].ToString() == tname)
                    {
                        var cname = await Settings.aGetJsonSubSettingWhere("tclasses", "namee", "id2",
                            x["cid"].ToString());
                        ttclasses.Add(x["namee"] + " | " + cname);
                        ttcid.Add(x["cid"].ToString());
                        ttsid.Add(x["id2"].ToString());
                    }
                }

                var action =
                    await DisplayActionSheet("إختر", "إلغاء", null, ttclasses.ToArray());
                if (action == null || action == "إلغاء")
                    return;
                // Second-stage choices use parallel lists as well: the label, the id passed to
                // DegSheet, and a number kept as text for DegSheet's last argument. The first
                // option is the fixed entry with id "شهري" and 100.
                var bclasses = new List<string>();
                var bcid = new List<string>();
                var bdeg = new List<string>();
                bclasses.Add("شهري جديد");
                bcid.Add("شهري");
                bdeg.Add("100");

                try
                {
                    var db = new SQLite.SQLiteConnection(Settings.DatabasePath, storeDateTimeAsTicks: true);
                    // SettingItem rows whose setName starts with "tdeg@cid@sid@" are the stored
                    // sheets for the picked pair. The connection is opened on each tap and closed
                    // right after the query.
                    var sheets = db.Query<SettingItem>("Select * From SettingItem where setName LIKE ?",
                        "tdeg@" + ttcid[ttclasses.IndexOf(action)] + "@" + ttsid[ttclasses.IndexOf(action)] + "@%");
                    db.Close();
                    if (sheets.Count > 0)
                    {
                        foreach (var s in sheets)
                        {
                            // Stripping the prefix leaves the suffix. For example,
                            // "tdeg@7@12@tmmdegA(40)" gives "tmmdegA(40)", shown as "A(40)", with
                            // id "tmmdegA(40)" and number "40".
                            var suffix =
                                s.setName.Replace("tdeg@" + ttcid[ttclasses.IndexOf(action)] + "@" +
                                                  ttsid[ttclasses.IndexOf(action)] + "@", "");
                            // Only suffixes containing "(" are offered; other rows are skipped.
                            if (suffix.Contains("("))
                            {
                                bclasses.Add(suffix.Replace("tmmdeg", ""));
                                bcid.Add(suffix);
                                var start = suffix.IndexOf("(") + "(".Length;
                                // The number is the text between the first "(" and the next ")".
                                var end = suffix.IndexOf(")", start);
                                var text = suffix.Substring(start, end - start);
                                bdeg.Add(text);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // A failing open, query or parse shows its message in an alert, and the
                    // handler still goes on to add the terms.
                    await DisplayAlert("إدخال", exception.Message, "OK");
                }

                // Terms whose cid equals the picked class id are appended after the stored sheets,
                // each with its own id2 and deg.
                var xc = JArray.Parse(tterms);
                foreach (var c in xc)
                {
                    if (c["cid"].ToString() == ttcid[ttclasses.IndexOf(action)])
                    {

                        bclasses.Add(c["namee"].ToString());
                        bcid.Add(c["id2"].ToString());
                        bdeg.Add(c["deg"].ToString());
                    }
                }

                var action2 =
                    await DisplayActionSheet("إختر الفصل", "إلغاء", null, bclasses.ToArray());
                if (action2 == null || action2 == "إلغاء")
                    return;

                // Convert.ToInt32 needs the chosen number text to be an integer, such as "100" for
                // the fixed entry.
                await Navigation.PushAsync(new DegSheet(ttcid[ttclasses.IndexOf(action)],
                    ttsid[ttclasses.IndexOf(action)], bcid[bclasses.IndexOf(action2)], Convert.ToInt32(bdeg[bclasses.IndexOf(action2)]))
                {
                    // Any "|" inside the two labels becomes "-", so the only "|" in the title
                    // separates them, e.g. "Math | 5A" and "Term 1" give "Math - 5A | Term 1".
                    Title =
                        action.Replace("|", "-") + " | " + action2.Replace("|", "-")
                });
            }
            else
            {
                await DisplayAlert("إدخال درجات", "لا يوجد شعب خاصة بك", "OK");

            }
        }

        private async void pEval_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pEval() { Title = "التقييم" });
        }

        private async void pHomeWork_OnTapped(object sender, EventArgs e)
        {
            // The p panel opens HomeWork with three empty strings rather than a picked class and
            // subject.
            await Navigation.PushAsync(new HomeWork("", "", "") { Title = "الواجبات" });
        }

        private async void About_OnTapped(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new about() { Title = "حول المدرسة" });

        }
    }
}
