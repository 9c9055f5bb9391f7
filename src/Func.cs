using System;
using Xamarin.Forms;
namespace Ixtefen
{
    class Func
    {
        /// <summary>
        /// Returns a relative-age phrase. The checks run from smallest to largest unit, and each
        /// later match overwrites the text, so the largest nonzero unit wins.
        /// </summary>
        public static string TimeAgeText(DateTime date)
        {
            try
            {
                // A future date gives a negative span, so every check fails and the default phrase
                // is returned.
                TimeSpan age = DateTime.Now - date;
                string ageText = "قبل أقل من دقيقة";
                // Minutes and Hours are span components, not totals. For example, 1 day and 5
                // minutes yields the day phrase.
                if (age.Minutes > 0)
                {
                    ageText = "قبل " + age.Minutes + " دقيقة";
                }
                if (age.Hours > 0)
                {
                    ageText = "قبل " + age.Hours + " ساعة";
                }
                if (age.Days > 0)
                {
                    ageText = "قبل " + age.Days + " يوم";
                }
                // A month is taken as 30 days, so 65 days gives 2.
                if (age.Days / 30 > 0)
                {
                    ageText = "قبل " + (age.Days / 30) + " شهر";
                }
                // A year is taken as 365 days, so 400 days gives 1.
                if (age.Days / 365 > 0)
                {
                    ageText = "قبل " + (age.Days / 365) + " سنة";
                }
                return ageText;
            }
            catch
            {
                return "";
            }
        }
    }
}
