/*
 * Shows one pupil's name beside an attendance button whose text cycles through three state
 * strings, each with its own background colour. The state setter and the click handler both write
 * to the button, so the button text is the only stored state. Each click raises Changed so a
 * parent can read the new state and pid.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AbsenceItem : ContentView
    {
        public string pname
        {
            set => pupName.Text = value;
            get => pupName.Text;
        }
        /// <summary>
        /// pid is never shown in the view; it only carries an identifier for whoever handles
        /// Changed.
        /// </summary>
        public int pid
        {
            set;
            get;
        }
        public string state
        {
            set
            {
                // A value matching none of the three strings leaves the button unchanged, so the
                // getter still returns the earlier text.
                switch (value)
                {
                    case "غائب":
                        AbsButton.BackgroundColor = Color.Maroon;
                        AbsButton.TextColor = Color.White;
                        AbsButton.Text = value;
                        break;
                    case "مجاز":
                        AbsButton.BackgroundColor = Color.Olive;
                        AbsButton.TextColor = Color.White;
                        AbsButton.Text = value;
                        break;
                    case "حاضر":
                        AbsButton.BackgroundColor = Color.Green;
                        AbsButton.TextColor = Color.White;
                        AbsButton.Text = value;
                        break;
                }
            }
            get => AbsButton.Text;
        }
        public event EventHandler Changed;
        public AbsenceItem()
        {
            InitializeComponent();
        }
        void AbsButton_OnClicked(object sender, EventArgs e)
        {
            // Clicks cycle Green to Maroon to Olive and back to Green. Text matching no branch
            // stays as it is, but Changed still fires.
            if (AbsButton.Text == "حاضر")
            {
                AbsButton.Text = "غائب";
                AbsButton.BackgroundColor = Color.Maroon;
                AbsButton.TextColor = Color.White;

            }
            else if (AbsButton.Text == "غائب")
            {
                AbsButton.Text = "مجاز";
                AbsButton.BackgroundColor = Color.Olive;
                AbsButton.TextColor = Color.White;
            }
            else if (AbsButton.Text == "مجاز")
            {
                AbsButton.Text = "حاضر";
                AbsButton.BackgroundColor = Color.Green;
                AbsButton.TextColor = Color.White;
            }
            Changed?.Invoke(this, new EventArgs());
        }

    }
}
