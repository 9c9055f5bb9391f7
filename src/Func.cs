using System;
using Xamarin.Forms;
namespace Ixtefen
{
    class Func
    {
        public static string TimeAgeText(DateTime ddx)
        {
            try
            {
                // A future ddx gives a negative span, so every check fails and the default phrase
                // is returned.
                TimeSpan age = DateTime.Now - ddx;
                string age2 = "قبل أقل من دقيقة";
                // Checks run smallest unit first, so each later match overwrites the phrase and
                // the largest nonzero unit wins; reordering would break this.
                if (age.Minutes > 0)
                {
                    age2 = "قبل " + age.Minutes + " دقيقة";
                }
                if (age.Hours > 0)
                {
                    age2 = "قبل " + age.Hours + " ساعة";
                }
                if (age.Days > 0)
                {
                    age2 = "قبل " + age.Days + " يوم";
                }
                // Months are 30-day blocks, e.g. 75 days gives 2.
                if (age.Days / 30 > 0)
                {
                    age2 = "قبل " + (age.Days / 30) + " شهر";
                }
                if (age.Days / 365 > 0)
                {
                    age2 = "قبل " + (age.Days / 365) + " سنة";
                }
                return age2;
            }
            catch
            {
                return "";
            }
        }
    }
}
