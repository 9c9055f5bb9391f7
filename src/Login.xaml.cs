/*
 * Decides at startup whether to show the sign-in form or to reload a saved session, and signs in
 * three account kinds chosen by picker index: 0 school, 1 teacher, 2 pupil. A matching query
 * result is stored under a per-kind setting, LoginType is set, and GetAllData then fetches that
 * kind's data sets, runs the account checks and replaces the app's main page. The layouts are
 * toggled so either the entry form or the loading view shows, and every failure path brings back
 * the form with the button enabled.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Firebase.Iid;
using Firebase.Messaging;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class Login
    {
        /// <summary>
        /// A LoginType of "0", "1" or "2" reloads the session only if the row for that kind was
        /// stored too; null, empty, any other value, or a missing row shows the form. For example,
        /// LoginType "1" with no teacherlogin setting shows the form.
        /// </summary>
        public Login()
        {
            InitializeComponent();

            // The per-kind missing-row checks must come before the combined check below, so that
            // branch is reached only when the matching row exists.
            if (Settings.GetSetting("LoginType") == null || Settings.GetSetting("LoginType") == "")
            {
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
            } else if (Settings.GetSetting("LoginType") == "0" && Settings.GetSetting("school") == null)
            {
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
            } else if (Settings.GetSetting("LoginType") == "1" && Settings.GetSetting("teacherlogin") == null)
            {
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
            } else if (Settings.GetSetting("LoginType") == "2" && Settings.GetSetting("pupillogin") == null)
            {
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
            } else if (Settings.GetSetting("LoginType") == "0" || Settings.GetSetting("LoginType") == "1" || Settings.GetSetting("LoginType") == "2")
            {
                // A constructor cannot await, so loading starts here and goes on after the
                // constructor returns.
                GetAllData();
            }
            else
            {
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
            }
        }

        /// <summary>
        /// Doubles each apostrophe so the value can sit inside a single-quoted SQL literal:
        /// "O'Neil" becomes "O''Neil". Null passes through as null.
        /// </summary>
        static string SqlText(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Only null inputs are rejected, so an empty string still reaches a query. Each picker
        /// index runs its own branch; only one index can match.
        /// </summary>
        private async void EnterButton_OnClicked(object sender, EventArgs e)
        {
            if (TypePicker.SelectedIndex == -1 || PasswordEntry.Text == null || sidEntry.Text == null)
            {
                await DisplayAlert("خطأ", "ادخل جميع المعلومات", "OK");
                return;
            }

            // Kept disabled while the query is awaited so another tap cannot start a second
            // sign-in; each failure path enables it again.
            EnterButton.IsEnabled = false;

            if (TypePicker.SelectedIndex == 0)
            {
                // Schools are matched on the ssid column, while pupils and teachers are matched on
                // sid.
                var result = await Services.Get("Select * From schools Where passworde = '" + SqlText(PasswordEntry.Text) + "' and ssid = '" + SqlText(sidEntry.Text) + "'");

                // The code treats a null result as no connection and leaves the inputs untouched.
                if (result == null)
                {
                    await DisplayAlert("خطأ", "لا يوجد اتصال بالانترنت", "OK");
                    EnterButton.IsEnabled = true;
                    return;
                }

                // An empty JSON array means no row matched, so the password is cleared and focused
                // for another try.
                if (result == "[]")
                {
                    await DisplayAlert("خطأ", "معلومات الدخول خاطئة", "OK");
                    EnterButton.IsEnabled = true;
                    PasswordEntry.Text = "";
                    PasswordEntry.Focus();
                } else
                {
                    // The row is saved before LoginType, so if LoginType is set the constructor
                    // can rely on the row being there.
                    Settings.SetSetting("school", result);

                    Settings.SetSetting("LoginType", "0");

                    await GetAllData();
                }

            }

            if (TypePicker.SelectedIndex == 2)
            {

                var result = await Services.Get("Select * From pupils Where passworde = '" + SqlText(PasswordEntry.Text) + "' and sid = '" + SqlText(sidEntry.Text) + "'");

                if (result == null)
                {
                    await DisplayAlert("خطأ", "لا يوجد اتصال بالانترنت", "OK");
                    EnterButton.IsEnabled = true;
                    return;
                }

                if (result == "[]")
                {
                    await DisplayAlert("خطأ", "معلومات الدخول خاطئة", "OK");
                    EnterButton.IsEnabled = true;
                    PasswordEntry.Text = "";
                    PasswordEntry.Focus();
                }
                else
                {

                    Settings.SetSetting("pupillogin", result);

                    Settings.SetSetting("LoginType", "2");

                    await GetAllData();
                    
                }

            }


            if(TypePicker.SelectedIndex == 1)
            {
                var result = await Services.Get("Select * From teacher Where passworde = '" + SqlText(PasswordEntry.Text) + "' and sid = '" + SqlText(sidEntry.Text) + "'");

                if (result == null)
                {
                    await DisplayAlert("خطأ", "لا يوجد اتصال بالانترنت", "OK");
                    EnterButton.IsEnabled = true;
                    return;
                }

                
                if (result == "[]")
                {
                    await DisplayAlert("خطأ", "معلومات الدخول خاطئة", "OK");
                    EnterButton.IsEnabled = true;
                    PasswordEntry.Text = "";
                    PasswordEntry.Focus();
                }
                else
                {

                    Settings.SetSetting("teacherlogin", result);

                    Settings.SetSetting("LoginType", "1");

                    await GetAllData();

                }

            }
            
        }

        /// <summary>
        /// Shows the loading view, builds a map from setting name to query, and awaits GetAndSave
        /// for the whole set. Later reads such as the "active" and "pupildata" settings depend on
        /// these key names. Only after the checks pass is the main page swapped.
        /// </summary>
        public async Task GetAllData()
        {

            EnterLayout.IsVisible = false;
            NoConnectionLayout.IsVisible = false;
            LoadingLayout.IsVisible = true;

            if (Settings.GetSetting("LoginType") == "0")
            {
                string ssid = Settings.GetJsonSubSetting("school", "ssid");

                var values = new Dictionary<string, string>();
                values.Add("sclasses", "Select * From classes Where sid = '" + Settings.GetJsonSubSetting("school", "ssid") + "'");
                values.Add("abpupils", "Select namee, id, cid, token From pupils Where sid = '" + Settings.GetJsonSubSetting("school", "ssid") + "'");
                values.Add("about", "Select about From schools Where ssid = '" + ssid + "'");
                values.Add("fpage", "Select fpage From schools Where ssid = '" + ssid + "'");
                values.Add("alerts", "Select * From alerts Where sid = '" + ssid + "'");
                values.Add("activation", "Select activation From schools Where ssid = '" + ssid + "'");
                // Only the school branch also fetches passworde, so CheckForModerPasswordChanged
                // can compare it with the password in the stored school row.
                values.Add("active", "Select active, passworde From schools Where ssid = '" + ssid + "'");

                await Services.GetAndSave(values);

                // The active check runs first. Either failure returns to the form and leaves the
                // main page as it is.
                if (!CheckForActiveAcount())
                    return;

                if (!CheckForModerPasswordChanged())
                    return;

                var detailPage = new MDP() { Title = "الرئيسية" };

                detailPage.Detail = new NavigationPage(new Alerts { Title = "التنبيهات العامة" });

                // The page swap is posted to the main thread, because this code may resume after
                // the await on another thread.
                Device.BeginInvokeOnMainThread(() => { Application.Current.MainPage = detailPage; });
            }
            if (Settings.GetSetting("LoginType") == "2")
            {
                string sid = Settings.GetJsonSubSetting("pupillogin", "sid");
                string cid = Settings.GetJsonSubSetting("pupillogin", "cid");

                var values = new Dictionary<string, string>();
                values.Add("psubj", "Select * From subj Where cid = '" + Settings.GetJsonSubSetting("pupillogin", "cid") + "'");
                // This query goes through Services.Bind with a "?" placeholder. Its saved result
                // is read further down for the stored token.
                values.Add("pupildata", Services.Bind("Select * From pupils Where id = ?", Settings.GetJsonSubSetting("pupillogin", "id")));
                values.Add("pterms", "Select * From terms Where cid = '" + Settings.GetJsonSubSetting("pupillogin", "cid") + "'");
                // For pupil id 42, this matches values containing "@42|" but leaves out values
                // containing "@42|حاضر@".
                values.Add("pupdates", "Select * From updates Where value Like '%@" + Settings.GetJsonSubSetting("pupillogin", "id") + "|%' AND value not like '%@" + Settings.GetJsonSubSetting("pupillogin", "id") + "|حاضر@%'");
                values.Add("about", "Select about From schools Where ssid = '" + sid + "'");
                values.Add("fpage", "Select fpage From schools Where ssid = '" + sid + "'");
                values.Add("pchat", "Select * From chat Where sid = '" + sid + "' And ( pto = '" + Settings.GetJsonSubSetting("pupillogin", "id") + "' or pfrom = '" + Settings.GetJsonSubSetting("pupillogin", "id") + "')");
                // The key carries the class id, so cid 7 is saved under "pthw@7".
                values.Add("pthw@" + cid, "Select * From hw Where cid = '" + cid + "'");
                values.Add("alerts", "Select * From alerts Where sid = '" + sid + "'");
                values.Add("active", "Select active From schools Where ssid = '" + sid + "'");

                await Services.GetAndSave(values);

                // This is the device's current messaging token, compared with the one just fetched
                // in pupildata.
                string mytoken = FirebaseInstanceId.Instance.Token;

                string savedtoken = Settings.GetJsonSubSetting("pupildata", "token");

                // A blank or different saved token writes the new one to the pupil row and
                // subscribes to the school and class topics. For sid 3 and cid 7 the topics are
                // "school_3" and "class_3_7". Subscribing happens only on this path.
                if (String.IsNullOrWhiteSpace(savedtoken) || savedtoken != mytoken)
                {

                    string id = Settings.GetJsonSubSetting("pupillogin", "id");

                    // Insert is used to run an UPDATE here; the two empty strings are its
                    // remaining arguments.
                    await Services.Insert("UPDATE pupils SET token = '" + mytoken + "' WHERE id = " + id, "", "");

                    FirebaseMessaging.Instance.SubscribeToTopic("school_" + sid);

                    FirebaseMessaging.Instance.SubscribeToTopic("class_" + sid + "_" + cid);

                }

                // Pupil and teacher sessions skip the password comparison and run only the active
                // check.
                if (!CheckForActiveAcount())
                    return;

                var detailPage = new MDP() { Title = "الرئيسية" };

                detailPage.Detail = new NavigationPage(new Alerts { Title = "التنبيهات العامة" });

                Device.BeginInvokeOnMainThread(() => { Application.Current.MainPage = detailPage; });
            }
            // A teacher loads subjects, pupils, terms and classes for the whole school sid, not
            // for one class.
            if (Settings.GetSetting("LoginType") == "1")
            {
                string sid = Settings.GetJsonSubSetting("teacherlogin", "sid");

                var values = new Dictionary<string, string>();
                values.Add("tsubj", "Select * From subj Where sid = '" + sid + "'");
                values.Add("tpdata", "Select namee, id, cid From pupils Where sid = '" + sid + "'");
                values.Add("tterms", "Select * From terms Where sid = '" + sid + "'");
                values.Add("tclasses", "Select * From classes Where sid = '" + sid + "'");
                values.Add("about", "Select about From schools Where ssid = '" + sid + "'");
                values.Add("fpage", "Select fpage From schools Where ssid = '" + sid + "'");
                values.Add("alerts", "Select * From alerts Where sid = '" + sid + "'");
                values.Add("activation", "Select activation From schools Where ssid = '" + sid + "'");
                values.Add("active", "Select active From schools Where ssid = '" + sid + "'");

                await Services.GetAndSave(values);

                if (!CheckForActiveAcount())
                    return;

                var detailPage = new MDP() { Title = "الرئيسية" };

                detailPage.Detail = new NavigationPage(new Alerts { Title = "التنبيهات العامة" });

                Device.BeginInvokeOnMainThread(() => { Application.Current.MainPage = detailPage; });
            }

        }

        /// <summary>
        /// Only the exact value "No" blocks access; null or any other value lets loading go on.
        /// DisplayAlert is not awaited, so the form comes back while the alert is still showing.
        /// </summary>
        bool CheckForActiveAcount()
        {
            if (Settings.GetJsonSubSetting("active", "active") == "No")
            {
                DisplayAlert("تحميل البيانات", "عفواً لا يمكن تحميل البيانات لان صلاحية حساب المدرسة الخاصة بك قد إنتهى ... سيعود البرنامج للعمل في حال قامت المدرسة بإعادة تنشيط الحساب", "OK");
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
                EnterButton.IsEnabled = true;
                return false;
            }
            return true;
        }


        /// <summary>
        /// Passes only when the online password is non-blank and equal to the stored one, so a
        /// missing value also counts as changed. The catch gives the same failure result. The saved
        /// settings are kept, so the next launch retries GetAllData.
        /// </summary>
        bool CheckForModerPasswordChanged()
        {
            var onlinePassword = Settings.GetJsonSubSetting("active", "passworde");
            var localPassword = Settings.GetJsonSubSetting("school", "passworde");
            try
            {
                if (!String.IsNullOrWhiteSpace(onlinePassword) && onlinePassword == localPassword )
                {
                    return true;
                }
                else
                {
                    DisplayAlert("تحميل البيانات", "لقد تم تغيير كلمة المرور الخاصة بالمدير ... قم بتسجيل الدخول مرةأخرى", "OK");
                    EnterLayout.IsVisible = true;
                    LoadingLayout.IsVisible = false;
                    NoConnectionLayout.IsVisible = false;
                    EnterButton.IsEnabled = true;
                    return false;
                }
            }
            catch
            {
                DisplayAlert("تحميل البيانات", "لقد تم تغيير كلمة المرور الخاصة بالمدير ... قم بتسجيل الدخول مرة أخرى", "OK");
                EnterLayout.IsVisible = true;
                LoadingLayout.IsVisible = false;
                NoConnectionLayout.IsVisible = false;
                EnterButton.IsEnabled = true;
                return false;
            }
        }

        private void RetryButton_OnClicked(object sender, EventArgs e)
        {
            
        }
    }
}
