/*
 * Property-only data holder pairing text and IDs with a toggled flag.
 */
namespace Ixtefen
{
    public class FollowFiles
    {
        public string text { get; set; }
        public string sIDText { get; set; }
        public string sID { get; set; }
        public bool IsToggled { get; set; }

    }
}
