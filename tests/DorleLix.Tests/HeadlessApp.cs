using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.ReactiveUI;
using Avalonia.Themes.Fluent;
using DorleLix.Tests;

[assembly: AvaloniaTestApplication(typeof(HeadlessApp))]
// One UI thread for the whole run: view models keep posting to the dispatcher after their test ends,
// and a dispatcher recreated per test can be caught half-built by such a post.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace DorleLix.Tests;

/// <summary>The UI thread for tests of view models that post to it: a plain application with the
/// Fluent theme; tests that show the app's views load App's resources onto it (LoadAppResources).</summary>
public class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();

    /// <summary>The headless app is a plain Fluent app: App.axaml's resources (theme
    /// dictionaries included) and styles are copied onto it, and App.Services is built as the app
    /// builds it.</summary>
    public static void LoadAppResources()
    {
        var app = new DorleLix.App();
        app.Initialize();
        var source = (ResourceDictionary)app.Resources;
        var target = Application.Current!.Resources;
        if (target.ContainsKey("RadiusMd")) return;
        foreach (var style in app.Styles.Skip(1).ToList())
        {
            app.Styles.Remove(style);
            Application.Current.Styles.Add(style);
        }
        foreach (var (key, value) in source) target[key] = value;
        foreach (var (theme, dictionary) in source.ThemeDictionaries)
        {
            var copy = new ResourceDictionary();
            foreach (var (key, value) in (ResourceDictionary)dictionary) copy[key] = value;
            ((ResourceDictionary)target).ThemeDictionaries[theme] = copy;
        }
    }
}
