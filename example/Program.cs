// The host's part, as the Android activity does it: start the platform stand-in, hand the app the
// title of the notification the user tapped (the first argument), create and load App; then, once loading
// has settled, print the page the user sees.
using System;
using System.Collections.Generic;
using System.Linq;
using Ixtefen;
using Xamarin.Forms;

public static class Program
{
    public static void Main(string[] args)
    {
        DeviceStubs.Platform.Init();
        App.ExtrasTitle = args.Length > 0 ? args[0] : null;
        var app = new App();
        DeviceStubs.Platform.LoadApplication(app);
        Console.WriteLine(Screen.Settle(app));
    }
}

/// <summary>What the user sees: the page's type and title (for the MDP, its detail's too) and its visible texts.</summary>
public static class Screen
{
    /// <summary>Runs the main thread until the screen stays the same for a second (a hundred at most), and returns it.</summary>
    public static string Settle(Application app)
    {
        string last = null, now = Describe(app);
        for (int i = 0; i < 100 && now != last; i++)
        {
            DeviceStubs.Platform.Pump(TimeSpan.FromSeconds(1));
            last = now;
            now = Describe(app);
        }
        return now;
    }

    public static Page Shown(Application app)
    {
        var page = app.MainPage;
        if (page is MasterDetailPage mdp) page = mdp.Detail;
        return page is NavigationPage nav ? nav.CurrentPage : page;
    }

    public static string Describe(Application app)
    {
        var page = app.MainPage;
        var lines = new List<string> { page.GetType().Name + ": " + page.Title };
        if (page != Shown(app)) lines.Add(Shown(app).GetType().Name + ": " + Shown(app).Title);
        lines.AddRange(Texts(Shown(app)));
        return string.Join(Environment.NewLine, lines);
    }

    public static IEnumerable<string> Texts(Element root)
    {
        return Visible<View>(root).Select(v => v is Label l ? l.Text : v is Button b ? b.Text : v is Entry e ? e.Text ?? e.Placeholder : null)
            .Where(t => !string.IsNullOrEmpty(t));
    }

    /// <summary>The visible elements of type T under root, in tree order.</summary>
    public static IEnumerable<T> Visible<T>(Element root) where T : Element
    {
        if (root is VisualElement v && !v.IsVisible) yield break;
        if (root is T t) yield return t;
        foreach (var child in ((IElementController)root).LogicalChildren.ToList())
            foreach (var found in Visible<T>(child))
                yield return found;
    }
}
