/*
 * An Editor subclass carrying a public hint-text field, which attaches a text-changed handler to
 * itself when constructed.
 */
using Xamarin.Forms;
using ToolbarItem = Xamarin.Forms.ToolbarItem;

namespace Ixtefen
{
    public class EditorGrows : Editor
    {
        public string HintText = "";
        public EditorGrows()
        {
            TextChanged += OnTextChanged_Grow;
        }

        private void OnTextChanged_Grow(object sender, TextChangedEventArgs e)
        {
            
        }
    }
}
