/*
 * Property-only data holder with text, detail, ID, type, a timestamp and a Xamarin.Forms image
 * source, without behaviour.
 */
using System;
using System.Diagnostics.Contracts;
using Xamarin.Forms;

namespace Ixtefen
{
    public class LatestFiles
    {
        public string text { get; set; }
        public string detail { get; set; }
        public string sID { get; set; }
        public string type { get; set; }
        public DateTime datetime { get; set; }
        public ImageSource image { get; set; }

    }
}
