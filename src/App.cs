/*
 * Creates the settings table in the SQLite database at Settings.DatabasePath and then shows Login
 * as the root page; its public static fields hold values shared across the app.
 */
using Xamarin.Forms;
using SQLite;

namespace Ixtefen
{
    public class App : Application
    {
        public static int ScreenWidth;
        public static string ExtrasTitle;

        public App()
        {
            // The root page of your application
            var Database = new SQLiteConnection(Settings.DatabasePath);
            // sqlite-net's CreateTable creates the table only when it is absent, so each launch
            // keeps earlier settings.
            Database.CreateTable<SettingItem>();
            Database.Close();
            
            MainPage = new Login();
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }
    }
}
