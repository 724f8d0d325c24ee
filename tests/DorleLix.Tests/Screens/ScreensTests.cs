/*
 * Opens each main screen headless and gathers every problem into one list, asserted once at the
 * end so a single run reports them all. A log sink collects binding warnings. Step opens something
 * and drains the dispatcher. It then checks resources and named controls against each view's
 * .axaml and code-behind, read from disk, along with the page host's view and expected parts.
 * Finally it walks each tab and side list. For shell windows, every navigation tab, a set of
 * dialogs and some workspace actions are stepped through. The logger sink and two start-up
 * settings are swapped for the run and restored in finally.
 */
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Logging;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DorleLix.Modules.Cartesian.Pages.Gcode.Components;
using DorleLix.Modules.Galvo;
using DorleLix.Modules.Shared.Components.ConveyorExecutionSettings;
using DorleLix.Modules.Shared.Components.Dialog;
using DorleLix.Modules.Shared.Components.FileDropdown;
using DorleLix.Modules.Shared.Components.GCodeLayerParametersTable;
using DorleLix.Modules.Shared.Components.SvgWorkspace;
using DorleLix.Modules.Shared.Features.Svg;
using DorleLix.Modules.Shared.Pages.Camera;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DorleLix.Tests.Screens;

/// <summary>Every window, page and dialog opens as the program opens it (App.Services, the
/// windows' navigation, the dialogs' own open commands) with every resource its markup and
/// code-behind look up, every control its code-behind finds by name and no binding to a
/// missing property.</summary>
[Collection("Globals")]
public class ScreensTests
{
    /// <summary>
    /// Camera has no window of its own and is shown inside a plain Window below.
    /// </summary>
    public static TheoryData<string> Screens => new() { "Splash", "Cartesian", "Galvo", "Camera" };

    [AvaloniaTheory]
    [MemberData(nameof(Screens))]
    public async Task Screen_opens_with_its_resources_controls_and_bindings(string screen)
    {
        var problems = new List<string>();
        var sink = Logger.Sink;
        // The global sink is replaced so binding errors land in problems, and finally restores it
        // even when code outside Step throws.
        Logger.Sink = new BindingSink(problems);
        var settings = Globals.UserSettings.AppSettings;
        var (scan, reconnect) = (settings.BuscarMaquinasAutomaticamenteAoAbrirPrograma, settings.ReestabelecerConexaoGalvoAoAbrirPrograma);
        (settings.BuscarMaquinasAutomaticamenteAoAbrirPrograma, settings.ReestabelecerConexaoGalvoAoAbrirPrograma) = (false, false);
        try
        {
            HeadlessApp.LoadAppResources();
            Window window = null;
            // Step runs one action and checks the result. A top-level step then selects each item
            // of every tab control and sidelist in turn, as a nested step named name/TypeIndex.
            // Nested steps pass parts false so they do not start walks of their own.
            void Step(string name, Action open, bool parts = true)
            {
                // RunJobs drains posted work so bindings and deferred view creation finish before
                // the checks. An exception ends only this step and is recorded under its path.
                try { open?.Invoke(); Dispatcher.UIThread.RunJobs(); }
                catch (Exception e) { problems.Add($"{screen}/{name}: {e.GetType().Name}: {e.Message}"); return; }
                Check(window, $"{screen}/{name}", problems);
                // The window's page host shows the view of the current page (its view locator
                // drops a view that fails to build).
                var host = window.GetVisualDescendants().OfType<Avalonia.ReactiveUI.ViewModelViewHost>().FirstOrDefault();
                // If the host holds a page but its content is not an IViewFor of that same page,
                // the view failed to build.
                if (host?.ViewModel is { } page && (host.Content as ReactiveUI.IViewFor)?.ViewModel != page)
                    problems.Add($"{screen}/{name}: {page.GetType().Name} shows no view");
                // The parts the page's view model offers, and each of its dialogs, are on the page.
                if (host?.Content is Control view && Parts.TryGetValue($"{screen}/{name}", out var expected))
                {
                    var shown = view.GetLogicalDescendants().ToList();
                    // An expected type passes if any logical descendant is an instance of it.
                    foreach (var part in expected.Where(t => !shown.Any(t.IsInstanceOfType)))
                        problems.Add($"{screen}/{name}: shows no {part.Name}");
                    // Every PopupDialogViewModel property of the page must have a PopupDialogView
                    // bound to that same instance.
                    foreach (var dialog in host.ViewModel.GetType().GetProperties().Where(p => p.PropertyType == typeof(PopupDialogViewModel)))
                        if (!shown.OfType<PopupDialogView>().Any(d => d.DataContext == dialog.GetValue(host.ViewModel)))
                            problems.Add($"{screen}/{name}: shows no {dialog.Name}");
                }
                // The page's tabs and side sections, each in turn.
                foreach (var list in parts ? window.GetVisualDescendants().OfType<SelectingItemsControl>()
                             .Where(c => c is TabControl || c.Classes.Contains("sidelist")).ToList() : new())
                    for (var i = 0; i < list.ItemCount; i++)
                        Step($"{name}/{list.GetType().Name}{i}", () => list.SelectedIndex = i, false);
            }

            // The window is assigned inside the step. If creating it throws, window stays null,
            // the shell part is skipped and Close is null-guarded.
            Step("window", () =>
            {
                window = screen switch
                {
                    "Splash" => new SplashScreen(),
                    "Cartesian" => App.Services.GetRequiredService<CartesianWindow>(),
                    "Galvo" => App.Services.GetRequiredService<GalvoWindow>(),
                    _ => new Window { Content = new CameraView { DataContext = App.Services.GetRequiredService<CameraViewModel>() } },
                };
                window.Width = 1600;
                window.Height = 1000;
                window.Show();
            });
            // Only a window whose DataContext is an IShellViewModel goes through navigation.
            if (window?.DataContext is Modules.Shared.ViewModels.IShellViewModel shell)
            {
                // dynamic reaches members that IShellViewModel does not declare. Execute results
                // are cast to IObservable because extension methods such as Subscribe do not bind
                // on dynamic.
                dynamic vm = shell;
                // The tags are copied to a list so the loop does not read the live collection
                // while a selection runs.
                foreach (var tag in shell.NavigationHeader.Tabs.Select(t => t.Tag).ToList())
                    Step(tag, () => shell.NavigationHeader.OnTabSelectionChanged(tag));
                // Machine settings is a panel of the connections page, opened by its flag after
                // navigating there.
                Step("MachineSettings", () =>
                {
                    shell.NavigationHeader.OnTabSelectionChanged("ConnectionsView");
                    vm.ConnectionsViewModel.IsMachineSettingsVisible = true;
                });
                // ReactiveCommand.Execute returns a cold observable, so Subscribe is what runs the
                // command.
                Step("InkscapeView", () => ((IObservable<System.Reactive.Unit>)vm.GoToInkscapeView.Execute()).Subscribe());
                Step("Feedback", () => shell.Feedback.Open());
                Step("Updates", () => shell.Updates.OpenCommand.Execute().Subscribe());
                Step("Account", () => shell.Account.OpenModalCommand.Execute().Subscribe());
                Step("Tutorial", () => vm.Tutorial.Start());
                Step("ObjectTemplates", () => ((IObservable<System.Reactive.Unit>)vm.GCodeViewModel.OpenObjectTemplatePageCommand.Execute()).Subscribe());
                // The workspace's selection toolbar: a drawn rectangle under the node tool, then a text.
                SvgWorkspaceEditorViewModel editor = vm.SvgViewModel.Workspace;
                // The drag from (10,10) to (30,20) draws a rectangle 20 wide and 10 tall.
                // Switching to the node tool afterwards puts both shape and node commands on the
                // toolbar.
                Step("SelectionToolbar", () =>
                {
                    shell.NavigationHeader.OnTabSelectionChanged("SvgView");
                    ((IObservable<System.Reactive.Unit>)vm.SvgViewModel.NewSvgCommand.Execute()).Subscribe();
                    editor.SetToolCommand.Execute(SvgCanvasTool.Rectangle).Subscribe();
                    editor.BeginShapeDrag(new Point(10, 10));
                    editor.UpdateShapeDrag(new Point(30, 20), false);
                    editor.CommitShapeDrag();
                    editor.SetToolCommand.Execute(SvgCanvasTool.EditNodes).Subscribe();
                });
                // Each listed command must be bound to a visible button.
                ToolbarShows(window, $"{screen}/SelectionToolbar", problems, [editor.ToggleKeepProportionsCommand, editor.ToggleFillCommand,
                    editor.ToggleStrokeCommand, editor.ToggleSelectionLockCommand, editor.ResetSelectionTransformsCommand,
                    editor.InvertColorsCommand, editor.NodeInsertCommand, editor.NodeSetKindCommand, editor.NodeAlignCommand]);
                // The rectangle's width, 30 − 10 = 20, must appear in a visible numeric field.
                if (!window.GetVisualDescendants().OfType<NumericUpDown>().Any(n => n.IsEffectivelyVisible && n.Value == 20))
                    problems.Add($"{screen}/SelectionToolbar: no field shows the width");
                Step("TextToolbar", () =>
                {
                    editor.SetToolCommand.Execute(SvgCanvasTool.Text).Subscribe();
                    editor.CommitTextClick(new Point(10, 40));
                    editor.BeginTextContentEdit(editor.LayerManager.SelectedObject, true);
                    // Typed into the canvas's editor, laid over the text; Enter ends the edit.
                    var typing = window.GetVisualDescendants().OfType<TextBox>().Single(t => t.Name == "InlineTextEditor");
                    // The inline editor's transform must equal TextEditMatrix, which places it
                    // over the text.
                    if (typing.RenderTransform?.Value != editor.TextEditMatrix) problems.Add($"{screen}/TextToolbar: the text editor is not over the text");
                    typing.Focus();
                    typing.Text = "A";
                    // Enter goes to the focused inline editor, and afterwards IsEditingTextContent
                    // must be false.
                    window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
                    if (editor.IsEditingTextContent) problems.Add($"{screen}/TextToolbar: Enter does not end the text edit");
                });
                ToolbarShows(window, $"{screen}/TextToolbar", problems, [editor.ToggleFontBoldCommand, editor.ToggleFontItalicCommand]);
                // A job's layer row on the execution page, with a speed above the number box's default maximum.
                var layers = (Avalonia.Collections.AvaloniaList<Modules.Shared.Features.Gcode.GCodeLayerParameterSummary>)vm.GCodeViewModel.ActiveGcodeLayers;
                Step("LayerRow", () =>
                {
                    shell.NavigationHeader.OnTabSelectionChanged("GCodeView");
                    // SvgOrder 3 is the number the row must show.
                    layers.Add(new() { SvgOrder = 3, LayerMode = Modules.Shared.Features.Svg.SvgGcodeConverter.GCodeCommon.GcodeMode.Preenchimento, PowerPercent = 50, VelocityPercent = 400 });
                });
                // A row that lowered the speed to fit its box would change VelocityPercent, so the
                // value is read back from the summary itself.
                if (layers[0].VelocityPercent != 400 || !window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.IsEffectivelyVisible && t.Text == "3"))
                    problems.Add($"{screen}/LayerRow: the row shows no layer number or changed the speed to {layers[0].VelocityPercent}");
                // The app's services and UserSvgFiles.Instance outlive this test, so the added
                // layer and loaded files are undone here.
                layers.Clear();
                await UserSvgFiles.Instance.UnloadAllSvgFiles();
            }
            window?.Close();
        }
        finally
        {
            Logger.Sink = sink;
            (settings.BuscarMaquinasAutomaticamenteAoAbrirPrograma, settings.ReestabelecerConexaoGalvoAoAbrirPrograma) = (scan, reconnect);
        }
        // Distinct drops repeated messages, such as one binding failure logged on several steps.
        Assert.True(problems.Count == 0, string.Join("\n", problems.Distinct()));
    }

    /// <summary>The parts of the pages that show jobs, by screen and tab.</summary>
    private static readonly Dictionary<string, Type[]> Parts = new()
    {
        ["Cartesian/GCodeView"] = [typeof(FileDropdown), typeof(GCodeLayerParametersTable), typeof(GCodeSelectorView), typeof(ReplicateDialogView)],
        ["Galvo/GCodeView"] = [typeof(FileDropdown), typeof(GCodeLayerParametersTable), typeof(ConveyorExecutionSettings), typeof(ReplicateDialogView)],
        ["Galvo/Engraving3DView"] = [],
    };

    /// <summary>The resource keys each view's markup and code-behind name, and the controls its
    /// code-behind finds by name, checked on the live view in both themes.</summary>
    private static void Check(Control root, string where, List<string> problems)
    {
        // The root is null when creating the window failed.
        if (root is null) return;
        foreach (var control in root.GetVisualDescendants().OfType<Control>().Prepend(root))
        {
            // Only controls whose class has an .axaml in the source tree are checked.
            if (!Sources.Value.TryGetValue(control.GetType().FullName!, out var source)) continue;
            foreach (Match m in ResourceKey.Matches(source.Markup + source.Code))
            {
                var key = m.Groups["k"].Value;
                // A key defined in the same file's markup counts as present. Otherwise it must
                // resolve in both Light and Dark, so a key that exists in only one theme is
                // reported.
                if (!source.Markup.Contains($"x:Key=\"{key}\"")
                    && !(control.TryFindResource(key, ThemeVariant.Light, out _) && control.TryFindResource(key, ThemeVariant.Dark, out _)))
                    problems.Add($"{where}: {control.GetType().Name} misses resource {key}");
            }
            // Every name passed to Find or FindControl in code-behind must resolve from this
            // control.
            foreach (Match m in NamedControl.Matches(source.Code))
                if (control.FindControl<Control>(m.Groups[1].Value) is null)
                    problems.Add($"{where}: {control.GetType().Name} misses control {m.Groups[1].Value}");
        }
    }

    /// <summary>The window shows a button for each command.</summary>
    private static void ToolbarShows(Window window, string where, List<string> problems, System.Windows.Input.ICommand[] commands)
    {
        var shown = window.GetVisualDescendants().OfType<Button>().Where(b => b.IsEffectivelyVisible).Select(b => b.Command).ToList();
        problems.AddRange(commands.Where(c => !shown.Contains(c)).Select(c => $"{where}: no button for a toolbar command"));
    }

    /// <summary>
    /// Matches {DynamicResource K}, {StaticResource ResourceKey=K} and FindResource("K"), capturing
    /// K in group k. Only word characters are captured, so a key with a dot or dash is not matched.
    /// </summary>
    private static readonly Regex ResourceKey = new(@"\{(?:Dynamic|Static)Resource\s+(?:ResourceKey=)?(?<k>\w+)\s*\}|FindResource\(""(?<k>\w+)""");
    /// <summary>
    /// Matches .Find&lt;T&gt;("N") and .FindControl&lt;T&gt;("N"), with N in group 1.
    /// </summary>
    private static readonly Regex NamedControl = new(@"\.Find(?:Control)?<[\w.]+>\(""(\w+)""\)");

    /// <summary>Markup and code-behind of each view of the app, by class name.</summary>
    private static readonly Lazy<Dictionary<string, (string Markup, string Code)>> Sources = new(() =>
    {
        // Walks up from the test output folder to the first folder that contains DorleLix, and the
        // views are read from its src folder.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "DorleLix"))) dir = dir.Parent;
        var views = new Dictionary<string, (string, string)>();
        foreach (var file in Directory.GetFiles(Path.Combine(dir.FullName, "DorleLix", "src"), "*.axaml", SearchOption.AllDirectories))
        {
            var markup = File.ReadAllText(file);
            var cls = Regex.Match(markup, @"x:Class=""([\w.]+)""").Groups[1].Value;
            var name = cls.Split('.').Last();
            // The code-behind is every .cs file in the view's folder that declares a partial class
            // of the short name, with line comments stripped. For example, FooView matches
            // "partial class FooView" but not "partial class FooViewModel", because of the \b.
            var code = Regex.Replace(string.Concat(Directory.GetFiles(Path.GetDirectoryName(file)!, "*.cs")
                .Select(File.ReadAllText).Where(t => Regex.IsMatch(t, $@"partial class {name}\b"))), @"//.*", "");
            // Keyed by the full class name so Check can look up control.GetType().FullName.
            views[cls] = (markup, code);
        }
        return views;
    });

    /// <summary>Bindings to a member or a resource that is not there (a null on the way is the
    /// page's optional part, not an error).</summary>
    private sealed class BindingSink(List<string> problems) : ILogSink
    {
        /// <summary>
        /// Only warnings and above from the Binding and Property areas reach Log.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;

        public void Log(LogEventLevel level, string area, object source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object>());

        public void Log(LogEventLevel level, string area, object source, string messageTemplate, params object[] values)
        {
            var text = $"{source?.GetType().Name}: {string.Join(" | ", values)}";
            // Only "not found" messages are kept, so a null along a binding path is ignored. The
            // lock guards the shared list because logging may come from another thread.
            if (Regex.IsMatch(text, "not find|not found"))
                lock (problems) problems.Add($"log {area}: {text}");
        }
    }
}
