using Xamarin.Forms;

namespace Ixtefen
{
    /// <summary>
    /// One cell of the pupil's grade grid: the grade D above its note Q.
    /// </summary>
    public class DegBox : ContentView
    {
        readonly Label DLabel = new Label { TextColor = Color.Black, FontSize = 16, HorizontalTextAlignment = TextAlignment.Center };
        readonly Label QLabel = new Label { TextColor = Color.Gray, FontSize = 12, HorizontalTextAlignment = TextAlignment.Center };

        public DegBox()
        {
            Content = new StackLayout { Spacing = 0, BackgroundColor = Color.White, Children = { DLabel, QLabel } };
        }

        public string D { get => DLabel.Text; set => DLabel.Text = value; }
        public string Q { get => QLabel.Text; set => QLabel.Text = value; }
        public Color DColor { get => DLabel.TextColor; set => DLabel.TextColor = value; }
    }
}
