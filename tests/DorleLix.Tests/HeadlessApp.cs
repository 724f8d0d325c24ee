using Avalonia;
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
/// Fluent theme (tests that show the app's views copy App's resources onto it).</summary>
public class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<HeadlessApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions()).UseReactiveUI();
}
