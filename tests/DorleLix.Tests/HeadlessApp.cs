using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(DorleLix.Tests.HeadlessApp))]

namespace DorleLix.Tests;

/// <summary>Application the UI-thread tests run in (Fluent theme, no window).</summary>
public class HeadlessApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HeadlessApp>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
