/*
 * Builds a grade sheet for one class and subject: pupils come from the stored "tpdata" JSON, and
 * each pupil's previous grade comes from a delimited settings string. The page shows one EvalItem
 * per pupil, sorted by name, and their Changed events write edits back into fList. Save stores
 * fList locally in the same string format, and the menu action also upserts it to the server and
 * sends a push message to the class topic.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{

	public class EvalItemsample {
		public string pname { get; set; }
		public int pid { get; set; }
		public string state { get; set; }
	}
	

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class Eval : ContentPage
	{
		public dbAbsence myAbstable2 = null;
		/// <summary>
		/// One entry per matching pupil, in "tpdata" order; the event handler and both save
		/// handlers work on this list.
		/// </summary>
		public System.Collections.Generic.List<EvalItemsample> fList = new System.Collections.Generic.List<EvalItemsample>();
		private string pcid = "";
		private string psubjid = "";
		
		public Eval (string cid, string subjid)
		{
			InitializeComponent ();
			pcid = cid;
			psubjid = subjid;
			// Stored as repeated "@<pid>|<label>@" segments; when absent the string stays empty,
			// so every pupil gets the default label.
			var eval = Settings.GetSetting("eval@" + cid + "@" + subjid);
			string e = "";
			if (eval != null) { e = eval; }
			if (Settings.GetSetting("tpdata") == null) {
				DisplayAlert("تقييم", "لا يوجد طلاب", "OK");
				return;
			}
			foreach (var pupil in JArray.Parse(Settings.GetSetting("tpdata")).Where(xx => xx["cid"].ToString() == cid))
			{
				// Matching includes the surrounding "@" and "|", so pupil 1 does not match a
				// "@11|...@" segment.
				if (e.Contains("@" + pupil["id"] + "|جيد جداً@"))
				{
					fList.Add(new EvalItemsample {state = "جيد جداً", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				} else if (e.Contains("@" + pupil["id"] + "|جيد@"))
				{
					fList.Add(new EvalItemsample {state = "جيد", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				}
				else if (e.Contains("@" + pupil["id"] + "|متوسط@"))
				{
					fList.Add(new EvalItemsample {state = "متوسط", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				} else if (e.Contains("@" + pupil["id"] + "|مقبول@"))
				{
					fList.Add(new EvalItemsample {state = "مقبول", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				} else if (e.Contains("@" + pupil["id"] + "|متدني@"))
				{
					fList.Add(new EvalItemsample {state = "متدني", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				}
				else
				{
					// Pupils with no stored segment, or an unknown label, get this label.
					fList.Add(new EvalItemsample {state = "ممتاز", pid = (Int32) pupil["id"], pname = pupil["namee"].ToString()});
				}
			}
			try
			{
				if (fList.Count == 0)
				{
					DisplayAlert("تقييم", "لا يوجد طلاب", "OK");
					ToolbarItems.Clear();

					return;
				}
			}
			catch (Exception ee)
			{
				DisplayAlert(ee.Message, ee.StackTrace, "ok");
			}


			// Sorting affects display only; fList keeps its original order.
			foreach (var tt in fList.OrderBy(x => x.pname))
			{
				var n = new EvalItem() {pid = tt.pid, pname = tt.pname, state = tt.state};
				n.Changed += item_Changed;
				AbsListView.Children.Add(n);
			}
		}
		
		void item_Changed(object sender, EventArgs e)
		{
			// FindLast means that if a pid appears twice, only the later entry is updated.
			fList.FindLast(x => x.pid == (sender as EvalItem).pid).state = (sender as EvalItem).state;
		}
		async void Save_OnClicked(object sender, EventArgs e)
		{
			string sav = "";
			foreach (var pupil in fList)
			{
				// Example: pid 7 with label L adds "@7|L@", the format the constructor parses.
				sav += "@" + pupil.pid + "|" + pupil.state + "@";
			}
			Settings.SetSetting("eval@" + pcid + "@" + psubjid, sav);
			await DisplayAlert("حفظ", "تم الحفظ", "OK");
		}
		/// <summary>
		/// Doubling backslashes and single quotes keeps each value inside its quoted SQL literal;
		/// null is returned unchanged.
		/// </summary>
		static string SqlEscape(string value)
		{
			if (value == null) return value;
			return value.Replace("\\", "\\\\").Replace("'", "''");
		}
		async void MenuItem_OnClicked(object sender, EventArgs e)
		{
			string sav = "";
			foreach (var pupil in fList)
			{
				sav += "@" + pupil.pid + "|" + pupil.state + "@";
			}
			// Saved locally before sending, so the local copy is kept even if the send fails.
			Settings.SetSetting("eval@" + pcid + "@" + psubjid, sav);
			string title = "تقييم - " + Title;
			string key = "eval@" + pcid + "@" + psubjid;

			var ssid = Settings.GetJsonSubSetting("teacherlogin", "sid");
			var query = @"INSERT INTO updates(title, ukey, value, sid) VALUES('" + SqlEscape(title) + "', '" + SqlEscape(key) + "', '" +
			           SqlEscape(sav) + "', '" + SqlEscape(ssid) + "')  ON DUPLICATE KEY UPDATE title = VALUES(title), value = VALUES(value), datetime = NOW()";
			var done = await Services.Insert(query, "", "");
			if (done == false)
			{
				await DisplayAlert("تقييم", "فشل الإرسال", "OK");
				return;
			}
			
			// Looks up the subject's name so the notification can show it.
			var sub = await Settings.aGetJsonSubSettingWhere("tsubj", "namee", "id2", psubjid);
			// The topic combines the teacher's sid and the class id.
			PushMessageSender.SendMessage("/topics/class_" + ssid + "_" + pcid, "التقييم", "تقييم - " + sub, false, "");
			
			await DisplayAlert("تقييم", "تم الإرسال", "OK");
		}
	}
}
