/*
 * Lists each subject from the cached "psubj" setting with this pupil's evaluation, or a
 * placeholder when none matches. The evaluation is sliced by pupil id out of the newest matching
 * entry in the cached "pupdates" list. With no updates stored, nothing is listed.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pEval : ContentPage
    {
        public pEval()
        {
            InitializeComponent();

            string updates = Settings.GetSetting("pupdates");

            JArray subjs = JArray.Parse(Settings.GetSetting("psubj"));
            
            if (updates != null)
            {
                JArray arr = JArray.Parse(updates);
                
                foreach (var obj in subjs)
                {
                    // LastOrDefault makes later matching updates win over earlier ones.
                    JToken j = arr.LastOrDefault(x => x["ukey"].ToString().Contains("eval") && x["title"].ToString().Contains(obj["namee"].ToString()));
                    if (j != null)
                    {
                        string sTo = "@" + Settings.GetJsonSubSetting("pupillogin", "id") + "|";
                        // Reads the value as "@id|text@" segments: for id 7 and "@7|good@8|fair@",
                        // the slice runs from after "@7|" to the next "@", giving "good".
                        int iStartPos = j["value"].ToString().IndexOf(sTo) + sTo.Length;
                        int iEndPos = j["value"].ToString().IndexOf("@", iStartPos);
                        string abssum = j["value"].ToString().Substring(iStartPos, iEndPos - iStartPos);

                        AbsListView.Children.Add(new EvalItem
                        {
                            pname = obj["namee"].ToString(),
                            state = abssum,
                            changable = false
                        });
                    }
                    else
                    {
                        AbsListView.Children.Add(new EvalItem
                        {
                            pname = obj["namee"].ToString(),
                            state = "لا يوجد",
                            changable = false
                        });
                    }
                }
            }
        }
    }
}
