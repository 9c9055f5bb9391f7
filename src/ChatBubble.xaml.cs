/*
 * A chat message bubble view whose properties read and write the controls defined in its XAML:
 * message text, date text and image-strip visibility. A side setting, `type`, toggles the spacer
 * elements `Rs` and `Ls` and picks the frame colour. A double tap on any of the four main elements
 * raises `OnDblClick`.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatBubble : ContentView
    {
        public ChatBubble()
        {
            // Must run before the code below, which uses the XAML-created elements.
            InitializeComponent();

            // One recognizer is shared by all four elements, so each double tap raises
            // `OnDblClick` with this bubble as sender.
            TapGestureRecognizer tp = new TapGestureRecognizer();

            tp.NumberOfTapsRequired = 2;
            tp.Tapped += (s, e) =>
            {
                OnDblClick?.Invoke(this, new EventArgs());

            };

            this.MainStck.GestureRecognizers.Add(tp);
            this.MesLabel.GestureRecognizers.Add(tp);
            this.ImgsStack.GestureRecognizers.Add(tp);
            this.DateLabel.GestureRecognizers.Add(tp);

        }

        /// <summary>
        /// A public delegate field, not an event, so any caller can replace it; it is null until
        /// set, hence `?.Invoke`.
        /// </summary>
        public EventHandler OnDblClick;
        /// <summary>
        /// Has no backing field; it reads and writes the visibility of `ImgsStack` directly.
        /// </summary>
        public bool ShowImages
        {
            get
            {
                return this.ImgsStack.IsVisible;
            }
            set
            {
                this.ImgsStack.IsVisible = value;
               
            }
        }
        public string mes
        {
            get
            {
                return this.MesLabel.Text;
            }
            set
            {
                this.MesLabel.Text = value;

            }
        }

        public string mdate
        {
            get
            {
                return this.DateLabel.Text;
            }
            set
            {
                this.DateLabel.Text = value;

            }
        }

        /// <summary>
        /// Holds the last value given to `type`, including values the setter does not recognise.
        /// </summary>
        private string xType;

        public string type
        {
            get
            {
                return xType;
            }
            set
            {
                xType = value;

                // "R" and "L" show one spacer each, set opposite ways. "A" shows both at width 5.
                // Any other value is only stored and changes nothing.
                if (value == "R")
                {
                    this.Rs.IsVisible = false;
                    this.Ls.IsVisible = true;
                    this.MesFrame.BackgroundColor = Color.FromHex("#F2F2F2");
                }
                else if (value == "L")
                {
                    this.Rs.IsVisible = true;
                    this.Ls.IsVisible = false;
                    this.MesFrame.BackgroundColor = Color.FromHex("#FFECB3");
                }
                else if (value == "A")
                {
                    this.Rs.IsVisible = true;
                    this.Ls.IsVisible = true;
                    this.Rs.WidthRequest = 5;
                    this.Ls.WidthRequest = 5;
                    this.MesFrame.BackgroundColor = Color.FromHex("#FFECB3");
                }

            }
        }

        public void AddImageFromFile(String source)
        {

            // Adds to `BubbleImageList`; whether the images show depends only on `ShowImages`.
            BubbleImageList.AddImageFromFile(source);


        }

    }
}
