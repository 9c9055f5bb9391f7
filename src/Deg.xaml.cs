/*
 * Builds a pupil's grades page from JSON held in settings. The page has three parts: a
 * subjects-by-terms grid, a list of national ranks and a list of partial grades. GetDegData,
 * started from the constructor, first adds every grid row and column and then places labels and
 * DegBox cells by index. Cell values come from DegFromTxt and QFromTxt, which expand the pupil's
 * encoded grade string with SubjToSymbol "EA" and search its '$'-separated entries, each split on
 * '!'. The scroll view is made visible only after everything has been added.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ixtefen
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Deg : ContentPage
    {
        public Deg()
        {
            InitializeComponent();
            // InitializeComponent must run first, because GetDegData uses DeGrid, NatLayout,
            // TDegLayout and DegScroll from the XAML.
            GetDegData();
        }

        /// <summary>
        /// Exceptions are caught only in the subject-label loop and in the per-cell colour check. A
        /// parse or index failure anywhere else stops the build before DegScroll is made visible.
        /// </summary>
        public async void GetDegData()
        {
            JArray termsjson = JArray.Parse(Settings.GetSetting("pterms"));
            JArray subjjson = JArray.Parse(Settings.GetSetting("psubj"));
            // pdeg is the "deg" field of the first pupil record: the encoded string that the cell
            // lookups and the rank parsing below both read.
            string pdeg = JArray.Parse(Settings.GetSetting("pupildata"))[0]["deg"].ToString();
            DeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Auto)});
            // Insert Cols and Rows
            foreach (var term in termsjson) { DeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50, GridUnitType.Absolute)}); }
            // Row 0 is the auto-height header, and each subject gets one fixed row, so subject k
            // sits in row k+1.
            foreach (var subject in subjjson) { DeGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute)}); }
            // The last column holds the subject names. With 3 terms there are 4 columns: the terms
            // use columns 0 to 2 and the subjects use column 3.
            DeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100, GridUnitType.Auto)});

            // Subjects

            Label subj = new Label();
            subj.Text = "المواد";
            subj.TextColor = Color.Black;
            subj.FontSize = 16;
            subj.HeightRequest = 50;
            subj.VerticalOptions = LayoutOptions.FillAndExpand;
            subj.HorizontalTextAlignment = TextAlignment.Center;
            subj.VerticalTextAlignment = TextAlignment.Center;
            subj.HorizontalOptions = LayoutOptions.FillAndExpand;
            subj.BackgroundColor = Color.FromHex("#FFECB3");
            subj.Margin = new Thickness(0, 0, 0, 0);
            // Count-1 is read only after the subject column has been added, so this header lands
            // in the last column.
            DeGrid.Children.Add(subj, DeGrid.ColumnDefinitions.Count-1, 0);

            try
            {
                foreach(var subject in subjjson)
                {
                    Label sublab = new Label();
                    sublab.Text = subject["namee"].ToString();
                    sublab.TextColor = Color.Black;
                    sublab.FontSize = 16;
                    sublab.HorizontalOptions = LayoutOptions.FillAndExpand;
                    sublab.HorizontalTextAlignment = TextAlignment.Center;
                    sublab.VerticalTextAlignment = TextAlignment.Center;
                    sublab.VerticalOptions = LayoutOptions.FillAndExpand;
                    sublab.BackgroundColor = Color.FromHex("#FFECB3");
                    sublab.Margin = new Thickness(0, 0, 0, 0);
                    // The +1 skips the header row, so the first subject goes in row 1.
                    DeGrid.Children.Add(sublab, DeGrid.ColumnDefinitions.Count - 1, subjjson.IndexOf(subject)+1);
                }
            }catch(Exception ex) { await DisplayAlert("Error", ex.Message, "OK");}

            foreach (var term in termsjson)
            {
                Label l1 = new Label();
                l1.Text = term["namee"].ToString();
                l1.TextColor = Color.Black;
                l1.FontSize = 16;
                l1.VerticalOptions = LayoutOptions.FillAndExpand;
                l1.HorizontalTextAlignment = TextAlignment.Center;
                l1.VerticalTextAlignment = TextAlignment.Center;
                l1.HorizontalOptions = LayoutOptions.FillAndExpand;
                l1.BackgroundColor = Color.FromHex("#FFECB3");
                l1.Margin = new Thickness(0, 0, 0, 0);
                // The columns fill from right to left. With 3 terms, Count is 4, so term 0 goes to
                // column 4-3-0+1 = 2 and term 2 goes to column 0, next to nothing on its left.
                DeGrid.Children.Add(l1, DeGrid.ColumnDefinitions.Count - 3 - termsjson.IndexOf(term)+1, 0);

                foreach (var subject in subjjson)
                {
                    DegBox db = new DegBox();
                    db.HeightRequest = 30;
                    // Term lookups use "symp", but SubjToSymbol "EA" turns subject symbols into
                    // Arabic names. That is why the subject is matched by "namee".
                    db.D = DegFromTxt(pdeg, subject["namee"].ToString(), term["symp"].ToString());
                    db.Q = QFromTxt(pdeg, subject["namee"].ToString(), term["symp"].ToString());
                    db.Margin = new Thickness(0, 0, 0, 0);
                    int m;
                    try
                    {
                        m  = Convert.ToInt32(term["deg"].ToString());
                        // The term's "deg" is its maximum. With 100, half is 50 by integer
                        // division, so a grade of "45" with an empty Q turns maroon. An empty or
                        // non-numeric grade makes DegCleaner throw, and the catch leaves the
                        // default colour.
                        if (DegCleaner(db.D) < m / 2 && db.Q == "") { db.DColor = Color.Maroon; }
                    }
                    catch(Exception ex) { }
                    // Each cell shares its column with its term's header label and its row with
                    // its subject's label.
                    DeGrid.Children.Add(db, DeGrid.ColumnDefinitions.Count - 3 - termsjson.IndexOf(term)+1, subjjson.IndexOf(subject)+1);
                }
            }
            // Nat Ranks via string;
            string[] entries = SubjToSymbol(pdeg, "EA").Split('$');
            // Each entry is a '!'-separated record whose first field is a key: "d@subject@term"
            // for grade cells and "R@..." for ranks.
            for (int i = 0; i < entries.Length; i = i + 1)
            {
                // Every "R@" entry must have a second '!' field, or fields[1] is out of range.
                string[] fields = entries[i].Split('!');
                // For a rank entry, field 1 is the value shown. The rest of the key, with "R@"
                // removed, is turned into term names by SymbolToTerm.
                if (fields[0].Contains("R@"))
                {
                    StackLayout b = new StackLayout { Padding = 0, Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
                    Label l1 = new Label { Text = fields[1], TextColor = Color.Black, FontSize = 16 };
                    l1.VerticalOptions = LayoutOptions.FillAndExpand;
                    l1.HorizontalTextAlignment = TextAlignment.Center;
                    l1.VerticalTextAlignment = TextAlignment.Center;
                    l1.HorizontalOptions = LayoutOptions.FillAndExpand;
                    l1.BackgroundColor = Color.White;
                    l1.Margin = new Thickness(0, 0, 0, 0);
                    Label l2 = new Label {Text = SymbolToTerm(fields[0].Replace("R@", "")), TextColor = Color.Black, FontSize = 16,
                    HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, 
                    WidthRequest = 130, MinimumWidthRequest = 130, VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.FromHex("#FFECB3"), Margin = new Thickness(3,0,0,0)};
                    b.Children.Add(l1); b.Children.Add(l2);
                    // Each rank becomes one horizontal row: the value on the left and a fixed
                    // 130-wide title on the right.
                    NatLayout.Children.Add(b);
                }
            }

            // Partials
            string updates = Settings.GetSetting("pupdates");
            if (updates != null)
            {
                foreach (var update in JArray.Parse(updates))
                {
                    // Only updates whose key contains "tmdeg" are shown as partial grades.
                    if (update["ukey"].ToString().Contains("tmdeg"))
                    {
                        StackLayout b = new StackLayout { Padding = 0, Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Spacing = 0 };
                        // The value holds entries of the form "@id|grade@". The grade is the text
                        // after this pupil's "@id|" up to the next '@'. For example, with id 7,
                        // "@12|85@@7|90@" gives "90".
                        string n1 = "@" + Settings.GetJsonSubSetting("pupillogin", "id") + "|"; int s1 = update["value"].ToString().IndexOf(n1) + n1.Length; int e1 = update["value"].ToString().IndexOf("@", s1);
                        string grade = update["value"].ToString().Substring(s1, (e1-s1));
                        // The "درجات - " prefix is removed and dashes become '|'. So "درجات - X -
                        // Y - Z" splits into X, Y, Z, and the title becomes "X | Z".
                        string[] titleParts = update["title"].ToString().Replace("درجات - ", "").Replace("-", "|").Split('|');
                        string title = (titleParts[0].Trim() + " | " + titleParts[2].Trim());
                        Label l1 = new Label { Text = grade, TextColor = Color.Black, FontSize = 16 };
                        l1.VerticalOptions = LayoutOptions.FillAndExpand;
                        l1.HorizontalTextAlignment = TextAlignment.Center;
                        l1.VerticalTextAlignment = TextAlignment.Center;
                        l1.WidthRequest = 80; l1.MinimumWidthRequest = 80;
                        l1.BackgroundColor = Color.White;
                        l1.Margin = new Thickness(0, 0, 0, 0);
                        Label l2 = new Label {Text = title, TextColor = Color.Black, FontSize = 16,
                            HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center, 
                            VerticalOptions = LayoutOptions.FillAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand, 
                            BackgroundColor = Color.FromHex("#FFECB3"), Margin = new Thickness(3,0,0,0)};
                        b.Children.Add(l1); b.Children.Add(l2);
                        TDegLayout.Children.Add(b);
                    }
                }
            }


            // The page stays hidden until the grid, the ranks and the partial grades have all been
            // added.
            DegScroll.IsVisible = true;
        }

        /// <summary>
        /// Strips marker words and '%' so the rest parses as an integer. "معفو" counts as 50 and
        /// "صفر" as 0.
        /// Anything left that is not numeric throws FormatException.
        /// </summary>
        private int DegCleaner(string deg)
        {
            // "معفو" is replaced before "م" is stripped; the other order would turn it into text
            // that no longer matches. For example, "45%" becomes 45.
            return (Convert.ToInt32(deg.Replace("معفو", "50").Replace("صفر", "0").Replace("م", "").Replace("غ", "").Replace("%", "")));
        }

        /// <summary>
        /// Returns field 1 of the first entry whose key matches "d@subject@term". If no key
        /// matches, it returns "".
        /// </summary>
        private string DegFromTxt(string txt, string subj, string term)
        {
            string[] terms = SubjToSymbol(txt, "EA").Split('$');
            foreach (var t in terms)
            {
                string[] t2 = t.Split('!');
                if (t2[0] == "d@" + subj + "@" + term) { return t2[1]; }
            }
            return "";

        }

        /// <summary>
        /// Replaces every term "symp" code in the text with that term's "namee", in the order the
        /// terms are stored.
        /// </summary>
        public static string SymbolToTerm(string ptxt)
        {
            JArray terms = JArray.Parse(Settings.GetSetting("pterms"));
            foreach (var m in terms)
            {
                ptxt = ptxt.Replace(m["symp"].ToString(), m["namee"].ToString());
            }

            return ptxt;
        }

        public static string SubjToSymbol(string text, string direction)
        {
            // nameList and symbolList are paired by index, and each list has 21 items.
            string rtxt = text; string names = "التربية الإسلامية@اللغة العربية@اللغة الإنكليزية@الرياضيات@الحاسوب@الفيزياء@الكيمياء@الأحياء@التربية الفنية@التاريخ@الجغرافية@علم الإجتماع@الإقتصاد@علم الأرض@الفلسفة@الوطنية@العلوم@القراءة@التربية الفنية والنشيد@الإجتماعيات@التربية الرياضية";
            string[] nameList = names.Split('@');
            string symbols = "is@ar@en @re@ha @fe@ke @ah@fa @ta@ju @eg@ek @ad@fs @wt@ul @qr@na @ig@ry";
            string[] symbolList = symbols.Split('@');
            if (direction == "AE")
            {
                // Each replacement runs over the text as the previous ones left it, so entries are
                // applied in list order.
                for (int i = 0; i < nameList.Length; i = i + 1) { rtxt = rtxt.Replace(nameList[i], symbolList[i]); }
                // Any '@', '!' or '$' already in the text becomes '*', so it cannot be read as a
                // separator. After that, the three placeholder characters become the real
                // separators.
                rtxt = rtxt.Replace("@", "*").Replace("!", "*").Replace("$", "*");
                rtxt = rtxt.Replace("Ḫ", "@").Replace("ḹ", "!").Replace("Ṹ", "$");
                return rtxt;
            }
            else if (direction == "EA")
            {
                // "EA" only turns symbols back into names. The separators are left as they are,
                // which is what the '$', '!' and '@' splitting in the lookups relies on.
                for (int i = 0; i < symbolList.Length; i = i + 1) { rtxt = rtxt.Replace(symbolList[i], nameList[i]); }
                return rtxt;
            }
            // If the direction is neither "AE" nor "EA", the text comes back unchanged.
            return rtxt;
        }

        /// <summary>
        /// Uses the same key match as DegFromTxt but returns field 2. The grid uses this value to
        /// decide whether a low grade is coloured.
        /// </summary>
        private string QFromTxt(string txt, string subj, string term)
        {
            string[] terms = SubjToSymbol(txt, "EA").Split('$');
            foreach (var t in terms)
            {
                string[] t2 = t.Split('!');
                if (t2[0] == "d@" + subj + "@" + term) { return t2[2]; }
            }
            return "";

        }

        private void Deg_OnAppearing(object sender, EventArgs e)
        {
            // Scrolls without animation so that the end of DeGrid is in view.
            DegScroll.ScrollToAsync(DeGrid, ScrollToPosition.End, false);
        }
    }
}
