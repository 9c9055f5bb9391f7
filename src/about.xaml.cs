/*
 * Shows a page whose label text is read through Settings.GetJsonSubSetting.
 */
using Xamarin.Forms;
using Ixtefen;
using System.Net.Http;

namespace Ixtefen
{
    public partial class about : ContentPage
    {
        public about()
        {
            InitializeComponent();

            // Must come after InitializeComponent, which creates AboutLabel.
            AboutLabel.Text =  Settings.GetJsonSubSetting("about","about");
        }
    }
}
