/*
 * Shows one attendance page per class and date, then saves it locally or sends it to the server.
 * The constructor reads the pupils whose "cid" matches the class from the "abpupils" setting. It
 * restores each pupil's state from a setting keyed "abs@<id2>@<dd/MM/yyyy>" and adds one
 * AbsenceItem per pupil. fList is the shared model: item Changed events update it, and both
 * handlers turn it into "@pid|state@" strings. Sending also upserts a row into the remote updates
 * table and, only if that succeeds, pushes notifications to the tokens of pupils in the "غائب" or
 * "مجاز" states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;


namespace Ixtefen
{

    /// <summary>
    /// One pupil row: name, id, push token and state text. Entries parsed in the all-classes send
    /// leave pname empty and pid zero.
    /// </summary>
    public class AbsenceItemsample
    {
        public string pname { get; set; }
        public int pid { get; set; }

        public string token { get; set; }
        public string state { get; set; }
    }

    public partial class Absence : ContentPage
    {

        /// <summary>
        /// Class JSON passed in; its "id2" builds every setting key and its "namee" goes into the
        /// send title.
        /// </summary>
        public JToken classtodo2;
        public dbAbsence myAbstable2;
        /// <summary>
        /// Kept rather than copied, so the date in each key is read when the key is built.
        /// </summary>
        public DatePicker datePicker2;

        public Absence(JToken classtodo, DatePicker datePicker)
        {
            InitializeComponent();
            classtodo2 = classtodo;
            datePicker2 = datePicker;
            // When nothing is saved for this class and date, data2 stays empty, every Contains
            // check below fails, and all pupils start as "حاضر".
            var data = Settings.GetSetting("abs@" + classtodo2["id2"] + "@" + datePicker2.Date.ToString("dd/MM/yyyy"));
            var data2 = "";
            if (data != null)
                data2 = data;


            // The alert is not awaited, and returning here leaves the page with no items.
            if (Settings.GetSetting("abpupils") == null)
            {
                DisplayAlert("غيابات", "لا يوجد طلاب", "OK");
                return;
            }
            var pupils = Settings.GetSetting("abpupils");
            foreach (var p in JArray.Parse(pupils).Where(xx => xx["cid"].ToString() == classtodo["id2"].ToString()))
            {


                // The "@" on both sides stops partial id matches: with data "@11|غائب@", pupil 1
                // looks for "@1|غائب@" and finds nothing.
                if (data2.Contains("@" + p["id"] + "|غائب@"))
                {
                    fList.Add(new AbsenceItemsample { state = "غائب", pid = (int)p["id"], pname = p["namee"].ToString(), token = p["token"].ToString() });
                }
                else if (data2.Contains("@" + p["id"] + "|مجاز@"))
                {
                    fList.Add(new AbsenceItemsample { state = "مجاز", pid = (int)p["id"], pname = p["namee"].ToString(), token = p["token"].ToString() });
                }
                else
                {
                    fList.Add(new AbsenceItemsample { state = "حاضر", pid = (int)p["id"], pname = p["namee"].ToString(), token = p["token"].ToString() });

                }


            }
            // Clearing the toolbar removes the save and send actions for a class with no pupils.
            if (fList.Count == 0)
            {
                DisplayAlert("غيابات", "لا يوجد طلاب", "OK");
                ToolbarItems.Clear();
                return;
            }
            // Sorting affects only the display order; fList keeps the order of the settings.
            foreach (var i in fList.OrderBy(x => x.pname))
            {

                // The item gets no token; tokens are read from fList at send time.
                var item = new AbsenceItem { pid = i.pid, pname = i.pname, state = i.state };
                item.Changed += item_Changed;

                AbsListView.Children.Add(item);

            }



        }

        void item_Changed(object sender, EventArgs e)
        {
             // Finds the fList entry by the sender's pid and copies the new state into it.
             fList.FindLast(x=>x.pid ==((AbsenceItem)sender).pid).state= ((AbsenceItem)sender).state ;
        }
        public List<AbsenceItemsample> fList = new List<AbsenceItemsample>();

        /// <summary>
        /// Doubles backslashes and single quotes so the text fits inside a single-quoted SQL
        /// literal; null becomes an empty string.
        /// </summary>
        private static string SqlEscape(object value)
        {
            return (value == null ? "" : value.ToString()).Replace("\\", "\\\\").Replace("'", "''");
        }

        private async void Save_OnClicked(object sender, EventArgs e)
        {


            var sabse = "";


            // Every pupil is written, present ones included: pupil 5 "غائب" and pupil 7 "حاضر"
            // give "@5|غائب@@7|حاضر@".
            foreach (var p in fList)
            {
                sabse += "@" + p.pid + "|" + p.state + "@";
            }
            Settings.SetSetting("abs@" + classtodo2["id2"] + "@" + datePicker2.Date.ToString("dd/MM/yyyy"), sabse);


            await DisplayAlert("حفظ", "تم الحفظ", "OK");
        }

        private async void MenuItem_OnClicked(object sender, EventArgs e)
        {

            // Cancelling or dismissing the sheet matches neither branch, so nothing is saved or
            // sent.
            var answer = await DisplayActionSheet("ماذا تريد أن ترسل؟", "الغاء", null, "هذه الشعبة فقط", "جميع الشعب");
            var dated = datePicker2.Date.ToString("dd/MM/yyyy");
            if (answer == "هذه الشعبة فقط")
            {

                var sabse = "";

                foreach (var p in fList)
                {
                    sabse += "@" + p.pid + "|" + p.state + "@";
                }
                // Pupils with empty tokens are skipped, and the rest are joined with
                // quote-comma-quote: tokens a and b become a","b. With no tokens the result is
                // empty and no push is sent.
                var tokensA = string.Join("\",\"",
                    fList.Where(x => x.state == "غائب" && x.token != "").Select(x => x.token));
                var tokensB = string.Join("\",\"",
                    fList.Where(x => x.state == "مجاز" && x.token != "").Select(x => x.token));

                // The local save happens before the network call, so it is kept even if the send
                // fails.
                Settings.SetSetting("abs@" + classtodo2["id2"] + "@" + dated, sabse);


                string title = "غيابات - " +classtodo2["namee"] +" - "+ dated;
                string key = "abs" + "@" + classtodo2["id2"] + "@" + dated;
                // MySQL upsert: when a row collides on a unique key, its title and value are
                // replaced and datetime is refreshed instead of adding a second row.
                if (await Services.Insert("INSERT INTO updates (title, ukey, value, sid) VALUES ( '" + SqlEscape(title) + "', '" +
                                          SqlEscape(key) + "', '" + SqlEscape(sabse) + "', '" + SqlEscape(Settings.GetJsonSubSetting("school", "ssid")) +
                                          "')  ON DUPLICATE KEY UPDATE title = VALUES(title), value = VALUES(value), datetime=NOW()", "", "") == false)
                {
                    await DisplayAlert("غيابات", "فشل الإرسال", "OK");
                }
                else
                {

                    // SendMessage is not awaited, so the success alert can appear before the
                    // pushes finish.
                    if (tokensA != "")
                    {
                        PushMessageSender.SendMessage(
                            tokensA,
                            "الغيابات والإجازات",
                            "الطالب غائب لهذا اليوم",
                            true, "");
                    }

                    if (tokensB != "")
                    {

                        PushMessageSender.SendMessage(
                            tokensB,
                            "الغيابات والإجازات",
                            "الطالب مجاز لهذا اليوم",
                            true, "");
                    }

                    await DisplayAlert("غيابات", "تم الإرسال", "OK");
                }
            }
            else if (answer == "جميع الشعب")
            {

                var sabst = "";

                foreach (var p in fList)
                {
                    sabst += "@" + p.pid + "|" + p.state + "@";
                }
               
                // Saves this class first so the query below also picks up its current states.
                Settings.SetSetting("abs@" + classtodo2["id2"] + "@" + dated, sabst);

                var myDatabase = new SQLite.SQLiteConnection(Settings.DatabasePath, true);

                // The first LIKE keeps only absence keys; the parameter matches the date anywhere
                // in the key.
                var daySettings = myDatabase.Query<SettingItem>(
                    "Select * From SettingItem where setName Like 'abs@%' and setName Like ?", "%" + dated + "%");
                myDatabase.Close();

                // If no rows are found, the method returns without any alert.
                if (daySettings.Count == 0)
                    return;

                var sabss = "";
                foreach (var t in daySettings)
                {
                    // Each class string is appended as is, so "@5|x@" and "@9|y@" give
                    // "@5|x@@9|y@".
                    sabss += t.setValue;
                }

                List<AbsenceItemsample> Absences = new List<AbsenceItemsample>();

                // After collapsing "@@" and splitting, the example gives "5|x" and "9|y"; each
                // entry is split again on "|" into id and state.
                foreach (var t in sabss.Replace("@@", "@").Split("@".ToCharArray(),
                    StringSplitOptions.RemoveEmptyEntries))
                {
                    // The token is looked up in "abpupils" by pupil id, so pupils from every class
                    // can be notified.
                    Absences.Add(new AbsenceItemsample
                    {
                        pname = "",
                        pid = 0,
                        state = t.Split('|')[1],
                        token = Settings.GetJsonSubSettingWhere("abpupils", "token", "id", t.Split('|')[0])
                    });
                }
                var tokensA = string.Join("\",\"", Absences.Where(x => x.state == "غائب" && x.token != "").Select(x => x.token));
                var tokensB = string.Join("\",\"", Absences.Where(x => x.state == "مجاز" && x.token != "").Select(x => x.token));

                var title = "غيابات - جميع الشعب - " + dated;
                // Uses "all" where the class id would go, so this row is stored apart from the
                // per-class sends for the same date.
                var key = "abs" + "@" + "all" + "@" + dated;
                if (await Services.Insert("INSERT INTO updates (title, ukey, value, sid) VALUES ('" + SqlEscape(title) + "', '" + SqlEscape(key) + "', '" + SqlEscape(sabss) + "', '" + SqlEscape(Settings.GetJsonSubSetting("school", "ssid")) + "') ON DUPLICATE KEY UPDATE title = VALUES(title), value = VALUES(value), datetime=NOW()", "", "") == false)
                {
                    await DisplayAlert("غيابات", "فشل الإرسال", "OK");
                }
                else
                {
                    if (tokensA != "")
                    {


                        PushMessageSender.SendMessage(
                            tokensA,
                            "الغيابات والإجازات",
                            "الطالب غائب لهذا اليوم",
                            true, "");
                    }
                    if (tokensB != "")
                    {
                        PushMessageSender.SendMessage(
                            tokensB,
                            "الغيابات والإجازات",
                            "الطالب مجاز لهذا اليوم",
                            true, "");
                    }

                    await DisplayAlert("غيابات", "تم الإرسال", "OK");
                }
            }
        }
    }
}
