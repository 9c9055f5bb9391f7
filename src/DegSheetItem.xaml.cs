/*
 * Holds one named degree entry and checks each keystroke against Max, reverting, normalizing,
 * clearing or accepting the text. ChangedComplete is raised only once the entry is complete, which
 * is a listed letter code or a number that another digit would push past Max.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen  {

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DegSheetItem : ContentView	{

		/// <summary>
		/// Upper bound for numeric entries, which also decides when a number counts as complete.
		/// </summary>
		private int xMax;


		public event EventHandler ChangedComplete;

		public string pname {
			get{ return pupName.Text; }
			set{pupName.Text = value;}
		}

		public int Max{
			get{return xMax;}
			set{xMax = value;}
		}

		public int pid { get; set; }

		public string degree {
			get { return this.Deg.Text; }
			set { this.Deg.Text = value; }
		}


		public DegSheetItem ()
		{
			InitializeComponent ();
		}

		private void Deg_OnTextChanged(object sender, TextChangedEventArgs e){

			try{
				// Reverts a numeric entry above Max, with any '%' removed before comparing.
				if (IsNumeric (this.Deg.Text) && Convert.ToInt32 (e.NewTextValue.Replace ("%", "")) > xMax) {
					this.Deg.Text = e.OldTextValue;
				} else if(this.Deg.Text == "00" || this.Deg.Text == "ص") {
					this.Deg.Text = "صفر";

				}else {
					bool valid = false;
					if(this.Deg.Text == "ص" || this.Deg.Text == "م" ||   this.Deg.Text == "غ" || this.Deg.Text == "صفر"){
						valid = true;
					}else if(IsNumeric(this.Deg.Text)){
						// Complete when one more digit would exceed Max, e.g. Max 100 and text 15
						// gives 150; a two-digit entry starting with 0 also counts.
						if(Convert.ToInt32(this.Deg.Text + "0")  > xMax ||  (this.Deg.Text.Length == 2 && this.Deg.Text.Substring(0,1) == "0")){
							// With Max 100, 15 is below 20 and becomes %15.
							if(Convert.ToInt32(this.Deg.Text) < 20 &  xMax == 100 ){
								this.Deg.Text = "%" + this.Deg.Text;
							}
							valid = true;
						}
					}else{
						// Any other text is cleared.
						this.Deg.Text = "";
					}
					
					if (valid && ChangedComplete != null  ) {
						ChangedComplete (this, new EventArgs());
					}
				}


			}catch(Exception ex){}

		}

		/// <summary>
		/// This is just an auxiliary function
		/// </summary>
		/// <returns><c>true</c>, if the text without '%' is all digits, <c>false</c> otherwise.</returns>
		/// <param name="s">The text to check.</param>
		public static bool IsNumeric(string s) {
			return s.Replace ("%", "").All(char.IsDigit);
		}


		/// <summary>
		/// Focuses the degree.
		/// </summary>
		public void FocusDeg(){
			this.Deg.Focus ();
		}




	}
}
