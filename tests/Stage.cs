using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeviceStubs;
using Ixtefen;
using MySqlConnector;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The phone and the servers for one test: the platform stand-in, a settings folder of its own,
    /// and the server stand-in (started once, on 127.0.0.1) over an emptied database.
    /// </summary>
    public static class Stage
    {
        /// <summary>
        /// An address for tests that want the school server out of reach; nothing started here
        /// listens on port 9.
        /// </summary>
        public const string Unreachable = "http://127.0.0.1:9/";
        public static readonly string Server;
        /// <summary>
        /// Made once per run and handed to the server as its data folder.
        /// </summary>
        public static readonly string Data = Directory.CreateTempSubdirectory("school-server").FullName;
        /// <summary>
        /// SCHOOL_DB, when set, replaces the default connection string for both the server and
        /// Sql/Rows.
        /// </summary>
        static readonly string Database = Environment.GetEnvironmentVariable("SCHOOL_DB") ?? SchoolServer.Program.DefaultDatabase;

        static Stage()
        {
            Platform.Init();
            // Binding port 0 lets the OS choose a free port; the listener is stopped so the server
            // can bind that port itself.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            Server = "http://127.0.0.1:" + ((System.Net.IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            // Wait blocks the first test until the server has started.
            SchoolServer.Program.Build(Server.TrimEnd('/'), Database, Data).StartAsync().Wait();
        }

        /// <summary>Servers pointed at the stand-ins, an empty database, and a new phone.</summary>
        public static void Fresh(string schoolServer = null)
        {
            Environment.SetEnvironmentVariable("SCHOOL_SERVER", schoolServer ?? Server);
            Environment.SetEnvironmentVariable("FCM_SERVER", Server + "fcm/send");
            Environment.SetEnvironmentVariable("GRAPH_SERVER", Server + "graph/");
            // Setting null removes the variable, so the gallery falls back to Pictures under the
            // HOME that Phone sets.
            Environment.SetEnvironmentVariable("GALLERY_FOLDER", null);
            foreach (var table in new[] { "schools", "teacher", "pupils", "classes", "subj", "terms", "updates", "chat", "hw", "alerts", "fcm_messages", "feed_posts" })
                Sql("TRUNCATE TABLE " + table);
            Phone();
        }

        /// <summary>A new phone: this thread as its main thread, its own settings folder, no dialogs.</summary>
        public static void Phone()
        {
            // Init makes this test's thread the main thread and drops work queued by an earlier
            // test; the dialog subscriptions are made only on the first call.
            Platform.Init();
            // Each phone gets a new HOME, so files the app keeps under it start out absent.
            var home = Directory.CreateTempSubdirectory("school-phone").FullName;
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            // Platform.Next takes the same lock, so a dialog raised meanwhile can't land between
            // the two clears.
            lock (Platform.Shown)
            {
                Platform.Shown.Clear();
                Platform.Answers.Clear();
            }
            // Null makes the app start as if it was not opened from a notification.
            App.ExtrasTitle = null;
        }

        public static int Sql(string sql, params object[] values)
        {
            using var db = new MySqlConnection(Database);
            db.Open();
            return Command(db, sql, values).ExecuteNonQuery();
        }

        public static List<Dictionary<string, object>> Rows(string sql, params object[] values)
        {
            using var db = new MySqlConnection(Database);
            db.Open();
            using var reader = Command(db, sql, values).ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
            return rows;
        }

        /// <summary>What the FCM stand-in received, by target: "target: text" joined by " / ".</summary>
        public static string Pushes() => string.Join(" / ", Rows("SELECT targets, body FROM fcm_messages ORDER BY targets").Select(r => r["targets"] + ": " + r["body"]));

        static MySqlCommand Command(MySqlConnection db, string sql, object[] values)
        {
            var command = new MySqlCommand(sql, db);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@" + i, values[i]);
            return command;
        }

        /// <summary>A school as its server holds it: active, two classes, a teacher, three pupils, two subjects, two terms.</summary>
        public static void School(string active = "Yes")
        {
            // The active argument lets a test store an inactive school.
            Sql("INSERT INTO schools (ssid, passworde, namee, about, fpage, activation, active) VALUES ('s1', 'mpass', 'مدرسة النور', 'مدرسة النور الابتدائية', 'noor', 'act1', @0)", active);
            Sql("INSERT INTO classes (id2, sid, namee) VALUES ('c1', 's1', 'الأول أ'), ('c2', 's1', 'الأول ب')");
            Sql("INSERT INTO teacher (sid, namee, passworde) VALUES ('s1', 'سالم', 'tpass')");
            // Both c1 pupils have tokens, but only the first has grades; the c2 pupil has no
            // token.
            Sql("INSERT INTO pupils (sid, cid, namee, passworde, token, deg, g) VALUES " +
                "('s1', 'c1', 'كريم', 'ppass', 'tok-karim', 'd@re@T1!85!$d@ar@T1!30!$d@re@T2!40!غ$d@ar@T2!صفر!$R@T1!الثالث', ''), " +
                "('s1', 'c1', 'علي', 'ppass2', 'tok-ali', '', ''), " +
                "('s1', 'c2', 'زيد', 'ppass3', '', '', '')");
            Sql("INSERT INTO subj (id2, sid, cid, namee, teacher) VALUES ('sb1', 's1', 'c1', 'الرياضيات', 'سالم'), ('sb2', 's1', 'c1', 'اللغة العربية', 'سالم')");
            Sql("INSERT INTO terms (id2, sid, cid, namee, symp, deg) VALUES ('tm1', 's1', 'c1', 'الفصل الأول', 'T1', '100'), ('tm2', 's1', 'c1', 'الفصل الثاني', 'T2', '100')");
        }

        public static void Until(Func<bool> done, string what, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                // Each round runs 20 ms of main-thread work, so posted UI updates and
                // continuations happen before the check.
                Platform.Pump(TimeSpan.FromMilliseconds(20));
                try { if (done()) return; }
                catch (Exception) when (DateTime.Now < end) { }
                // The timeout message carries the current screen and every dialog shown, to
                // explain what the app was doing.
                if (DateTime.Now > end) throw new TimeoutException("waited for " + what + "\n" + Screen.Describe(Application.Current) + "\ndialogs: " +
                    string.Join(" / ", Platform.Shown.Select(d => d.Title + ": " + d.Message + " [" + string.Join(", ", d.Buttons) + "]")));
            }
        }

        /// <summary>The page the user sees: the detail's page on the MDP.</summary>
        public static Page Shown(Application app) => Screen.Shown(app);

        public static T Named<T>(Page page, string name) where T : Element => page.FindByName<T>(name);

        public static bool Said(string text)
        {
            // A text counts as said if it was a dialog's title or its message.
            lock (Platform.Shown)
                return Platform.Shown.Any(d => d.Message == text || d.Title == text);
        }

        /// <summary>
        /// The next dialogs take these answers in order: a bool for an alert, a button's text for
        /// an action sheet; any other value answers false or null.
        /// </summary>
        public static void Answer(params object[] answers)
        {
            lock (Platform.Shown)
                foreach (var answer in answers) Platform.Answers.Enqueue(answer);
        }

        public static void Click(Button button) => ((IButtonController)button).SendClicked();

        public static void Click(ToolbarItem item) => ((IMenuItemController)item).Activate();

        public static void Tap(View view)
        {
            // The recognizers are copied first, so a handler that changes the list doesn't break
            // the loop.
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                tap.SendTapped(view);
        }

        /// <summary>Logs in through the login page as type 0 (principal), 1 (teacher) or 2 (pupil).</summary>
        public static void Login(Application app, int type, string school, string password)
        {
            var login = (Page)app.MainPage;
            // The index picks the role: 0, 1 or 2.
            Named<Picker>(login, "TypePicker").SelectedIndex = type;
            Named<Entry>(login, "sidEntry").Text = school;
            Named<Entry>(login, "PasswordEntry").Text = password;
            // Login goes on asynchronously after the click, so callers wait with Until.
            Click(Named<Button>(login, "EnterButton"));
        }

        /// <summary>Starts the app as the activity does.</summary>
        public static App Start()
        {
            var app = new App();
            Platform.LoadApplication(app);
            return app;
        }

        /// <summary>Settings as an earlier run of the app left them.</summary>
        public static void Stored(params string[] namesAndValues)
        {
            // The table is created first, so SetSetting works on a fresh phone; arguments come as
            // name, value pairs.
            using (var db = new SQLite.SQLiteConnection(Settings.DatabasePath))
                db.CreateTable<SettingItem>();
            for (int i = 0; i < namesAndValues.Length; i += 2)
                Settings.SetSetting(namesAndValues[i], namesAndValues[i + 1]);
        }

        /// <summary>Starts the app on a new phone and logs in, ending on the MDP.</summary>
        public static App LoggedIn(int type, string school, string password)
        {
            Phone();
            var app = Start();
            Login(app, type, school, password);
            // MDP makes its Master only once it is the main page, so a Master means login has
            // finished and the menu exists.
            Until(() => app.MainPage is MDP mdp && mdp.Master != null, "the menu");
            return app;
        }

        /// <summary>The menu entries the user sees in the MDP's master.</summary>
        public static List<string> Menu(Application app) =>
            Screen.Texts(((MDP)app.MainPage).Master).ToList();

        /// <summary>Taps the visible menu entry with this text.</summary>
        public static void TapMenu(Application app, string text)
        {
            // First throws if no visible label has this text; the tap goes to the label's parent
            // view, not to the label.
            var label = Screen.Visible<Label>(((MDP)app.MainPage).Master).First(l => l.Text == text);
            Tap((View)label.Parent);
        }
    }
}
