/*
 * Builds this page's list of dated day entries, shows each one as a coloured label, and puts two
 * totals in the title. Each entry is a string of the form "kind|dd/MM/yyyy", where the kind is "g"
 * or "m". Entries come from two places: an '@'-separated saved setting, and stored JSON messages
 * whose status for the logged-in pupil id is read out of a text field. Entries are sorted by date
 * and rendered in that order, and OnAppearing then scrolls to the last, newest label.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCLStorage;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class pAbsence : ContentPage
    {
        /// <summary>
        /// Holds the "kind|dd/MM/yyyy" entries; duplicates from messages are kept out before
        /// adding.
        /// </summary>
        List<string> glist = new List<string>();
        public pAbsence()
        {
            InitializeComponent();
            var storedDays = Settings.GetJsonSubSetting("pupildata", "g");
            // An empty setting is skipped so that Split does not add a single empty entry.
            if (storedDays != "")
            {
                glist.AddRange(storedDays.Split('@'));
            }

            

            int absentCount = 0, leaveCount = 0;

            try
            {
                var allMessages = Settings.GetSetting("pupdates");
               

                if (allMessages != null)
                {
                    // Only messages whose ukey contains "abs@" are read; their '@'-separated ukey
                    // carries the date as its third segment.
                    foreach (JToken jToken in JArray.Parse(allMessages).Where(e => e["ukey"].ToString().Contains("abs@")))
                    {
                        // Builds the needle "@id|" so the status can be sliced out of the value.
                        // For example, with id 17 in "...@17|status@...", the slice starts just
                        // after "@17|" and ends at the next '@'.
                        string value = "@" + Settings.GetJsonSubSetting("pupillogin", "id")+"|";
                        int startLocation = jToken["value"].ToString().IndexOf(value) + value.Length;
                        int endLocation = jToken["value"].ToString().IndexOf("@", startLocation);
                        string text = jToken["value"].ToString().Substring(startLocation, endLocation - startLocation);

                        if (text == "غائب")
                        {
                            // A message only adds an entry if the same kind and date is not
                            // already in the list, whether it came from the setting or from an
                            // earlier message.
                            if (glist.FirstOrDefault(xx => xx == "g" + "|" + jToken["ukey"].ToString().Split('@')[2]) == null)
                            {
                                glist.Add("g" + "|" + jToken["ukey"].ToString().Split('@')[2]);
                            }
                        }
                        else if (text == "مجاز")
                        {
                            if (glist.FirstOrDefault(xx => xx == "m" + "|" + jToken["ukey"].ToString().Split('@')[2]) == null)
                            {
                                glist.Add("m" + "|" + jToken["ukey"].ToString().Split('@')[2]);
                            }
                        }
                    }

                }

                // Every entry must have a dd/MM/yyyy date after its '|'. Otherwise ParseExact
                // throws, and the catch block runs with the counts reached so far.
                foreach (var g in glist.OrderBy(xx => DateTime.ParseExact(xx.Split('|')[1], "dd/MM/yyyy", null)))
                {
                    var parts = g.Split('|');

                    var lblx = new Label();

                    DateTime dt = DateTime.ParseExact(parts[1], "dd/MM/yyyy", null);
                    dt = dt.Date;
                    var dayOfWeek = dt.DayOfWeek;
                    string cDayOfWeek = "";
                    if (dayOfWeek == DayOfWeek.Friday)
                    {
                        cDayOfWeek = "الجمعة";
                    }
                    if (dayOfWeek == DayOfWeek.Saturday)
                    {
                        cDayOfWeek = "السبت";
                    }
                    if (dayOfWeek == DayOfWeek.Sunday)
                    {
                        cDayOfWeek = "الأحد";
                    }
                    if (dayOfWeek == DayOfWeek.Monday)
                    {
                        cDayOfWeek = "الإثنين";
                    }
                    if (dayOfWeek == DayOfWeek.Tuesday)
                    {
                        cDayOfWeek = "الثلاثاء";
                    }
                    if (dayOfWeek == DayOfWeek.Wednesday)
                    {
                        cDayOfWeek = "الأربعاء";
                    }
                    if (dayOfWeek == DayOfWeek.Thursday)
                    {
                        cDayOfWeek = "الخميس";
                    }
                    // The label shows the weekday name and the raw date on two lines.
                    lblx.Text = cDayOfWeek + Environment.NewLine + parts[1];


                    // Kind "g" gets a red background and "m" a yellow one, and each kind has its
                    // own counter for the title. An entry of any other kind is shown uncoloured
                    // and counted in neither total.
                    if (parts[0] == "g")
                    {
                        lblx.BackgroundColor = Color.FromHex("#FACACA");
                        absentCount++;
                    }
                    else if (parts[0] == "m")
                    {
                        lblx.BackgroundColor = Color.FromHex("#FFECB3");
                        leaveCount++;
                    }


                    lblx.MinimumHeightRequest = 60;
                    lblx.HorizontalOptions = LayoutOptions.FillAndExpand;
                    lblx.HeightRequest = 60;



                    lblx.VerticalTextAlignment = TextAlignment.Center;
                    lblx.HorizontalTextAlignment = TextAlignment.Center;

                    lblx.Margin = new Thickness(3);
                    lblx.TextColor = Color.Gray;
                    // Labels are appended in ascending date order, so the newest entry ends up at
                    // the bottom.
                    AlertsListListView.Children.Add(lblx);
                }
            }
            catch (Exception e)
            {
                string list = "";
                // Lists every collected entry, each wrapped in '!', so the entry that failed can
                // be seen in the alert.
                foreach (var ch in glist) { list += "!" + ch + "!"; };
                DisplayAlert("Error", list, "OK");

            }

            // Runs after the try/catch, so the title is still set if an error occurred, with
            // whatever counts were reached.
            TitleLabel.Text = "الغيابات" + "\t " + "\t" + absentCount + "\t " + "\t" + "(باللون الأحمر)" + Environment.NewLine +
                                    "الإجازات" + "\t " + "\t" + leaveCount + "\t " + "\t" + "(باللون الأصفر)";
        }

        private void PAbsence_OnAppearing(object sender, EventArgs e)
        {
            // Scrolls without animation to the end of the list, showing the latest dates; the
            // returned task is not awaited.
            AlertsScrollView.ScrollToAsync(AlertsListListView, ScrollToPosition.End, false);
        }
    }
}
