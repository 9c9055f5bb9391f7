/*
 * A horizontal strip whose first child is always the add button, with images appended after it. A
 * photo picked through the button is both shown and kept as bytes in ImageByteList.
 * AddImageFromFile only shows an image and records no bytes, so ImageByteList holds just the
 * gallery picks. Clear empties both the bytes and the strip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Plugin.Media;
using Xamarin.Forms;

namespace Ixtefen
{
    /// <summary>
    /// A horizontal strip of images. The add button picks a photo from the gallery, shows it and
    /// keeps its bytes in ImageByteList for sending.
    /// </summary>
    public class ImageList : ContentView
    {
        /// <summary>
        /// Holds one entry per gallery pick, in pick order. Images added by AddImageFromFile are
        /// not in it.
        /// </summary>
        public List<byte[]> ImageByteList = new List<byte[]>();

        readonly StackLayout ImagesLayout = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 5 };
        readonly Button AddButton = new Button { Text = "+", WidthRequest = 60, BackgroundColor = Color.FromHex("#FFECB3"), TextColor = Color.Blue };

        public ImageList()
        {
            AddButton.Clicked += AddButton_OnClicked;
            ImagesLayout.Children.Add(AddButton);
            Content = new ScrollView { Orientation = ScrollOrientation.Horizontal, Content = ImagesLayout };
        }

        public bool ShowAddButton
        {
            get { return AddButton.IsVisible; }
            set { AddButton.IsVisible = value; }
        }

        private async void AddButton_OnClicked(object sender, EventArgs e)
        {
            var file = await CrossMedia.Current.PickPhotoAsync();
            // A cancelled pick gives null, and nothing is added.
            if (file == null) return;
            using (var stream = file.GetStream())
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                var bytes = memory.ToArray();
                ImageByteList.Add(bytes);
                // The lambda opens a new stream over the copied bytes each time the image loads,
                // because the picker's stream is disposed when the using block ends.
                AddImage(ImageSource.FromStream(() => new MemoryStream(bytes)));
            }
        }

        public void AddImageFromFile(string source)
        {
            AddImage(source.StartsWith("http://") || source.StartsWith("https://")
                ? ImageSource.FromUri(new Uri(source))
                : ImageSource.FromFile(source));
        }

        void AddImage(ImageSource source)
        {
            ImagesLayout.Children.Add(new Image { Source = source, Aspect = Aspect.AspectFill, WidthRequest = 70 });
        }

        public void Clear()
        {
            ImageByteList.Clear();
            // Clearing the children also removes the add button, so it is put back as the first
            // child.
            ImagesLayout.Children.Clear();
            ImagesLayout.Children.Add(AddButton);
        }
    }
}
