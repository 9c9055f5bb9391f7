using System;
using Xamarin.Forms;

namespace Ixtefen
{
    public partial class EvalItem : ContentView
    {
        /// <summary>
        /// Raised only after a click on the button while changable is true; setting state from code
        /// does not raise it.
        /// </summary>
        public event EventHandler Changed;
        public string pname { get { return pupName.Text; } set { pupName.Text = value; } }
        public int pid { get; set; }

        public EvalItem()
        {
            InitializeComponent();
        }

        bool xchangable = true;
        /// <summary>
        /// When false, clicks leave the label and colours untouched and raise no event.
        /// </summary>
        public bool changable { get { return xchangable; } set { xchangable = value; } }


        /// <summary>
        /// Sets the label, then picks a background colour by matching one of seven labels; text
        /// outside them keeps the previous colours, and only "لا يوجد" also sets black text.
        /// </summary>
        public string state { get { return AbsButton.Text; } set { AbsButton.Text = value;
                if (value == "جيد جداً") AbsButton.BackgroundColor = Color.FromHex("#93CC31");
                else if (value == "جيد") AbsButton.BackgroundColor = Color.Olive;
                else if (value == "متوسط") AbsButton.BackgroundColor = Color.FromHex("#DBC93B");
                else if (value == "مقبول") AbsButton.BackgroundColor = Color.FromHex("#E09D89");
                else if (value == "متدني") AbsButton.BackgroundColor = Color.Maroon;
                else if (value == "ممتاز") AbsButton.BackgroundColor = Color.Green;
                else if (value == "لا يوجد") { AbsButton.BackgroundColor = Color.White;AbsButton.TextColor = Color.Black; };

            }
        }

        /// <summary>
        /// Each click steps through six labels in a loop, from ممتاز down to متدني and back to
        /// ممتاز, with the same colours the state setter uses.
        /// </summary>
        void AbsButton_OnClicked(object sender,EventArgs e)
        {
            if(xchangable)
            {
                // Runs before matching, so a label outside the loop, such as "لا يوجد", keeps its
                // text but turns white, and Changed still fires.
                AbsButton.TextColor = Color.White;
                if (AbsButton.Text == "ممتاز") { AbsButton.Text = "جيد جداً"; AbsButton.BackgroundColor = Color.FromHex("#93CC31"); }
                else if (AbsButton.Text == "جيد جداً") { AbsButton.Text = "جيد"; AbsButton.BackgroundColor = Color.Olive; }
                else if (AbsButton.Text == "جيد") { AbsButton.Text = "متوسط"; AbsButton.BackgroundColor = Color.FromHex("#DBC93B"); }
                else if (AbsButton.Text == "متوسط") { AbsButton.Text = "مقبول"; AbsButton.BackgroundColor = Color.FromHex("#E09D89"); }
                else if (AbsButton.Text == "مقبول") { AbsButton.Text = "متدني"; AbsButton.BackgroundColor = Color.Maroon; }
                else if (AbsButton.Text == "متدني") { AbsButton.Text = "ممتاز"; AbsButton.BackgroundColor = Color.Green; };

                Changed?.Invoke(this, new EventArgs());
            }

        }
    }
}
