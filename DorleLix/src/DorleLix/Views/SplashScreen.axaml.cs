using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using DorleLix.Modules.Galvo;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Services.Machine.Utils;
using DorleLix.Modules.Shared.Utils;
using IconPacks.Avalonia.Lucide;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace DorleLix.Views;

public partial class SplashScreen : Window
{
    // ── Estado de carregamento ─────────────────────────────────────────────
    private bool _isLoading;

    // ── Account view model e estado derivado ───────────────────────────────

    /// <summary>View model da conta, ou null se o serviço não está registrado.</summary>
    private readonly AccountViewModel? _account;

    /// <summary>Construtor principal da tela inicial.</summary>
    public SplashScreen()
    {
        InitializeComponent();

        // Alinha o ícone do botão de tema com o tema aplicado/persistido.
        ApplyTheme(Globals.UserSettings.AppSettings.PreferredTheme);

        // Liga o ViewModel ao painel inline do AXAML:
        _account = App.Services?.GetService<AccountViewModel>();
        // Without a registered AccountViewModel, the account button and panel keep their markup
        // defaults. The locks are evaluated against FeatureSet.Empty.
        if (_account is not null)
        {
            AccountModalHost.DataContext = _account;
            AccountModalHost.IsVisible = true;
            AccountButton.IsVisible = true;
            _account.PropertyChanged += OnAccountPropertyChanged;
        }

        // Runs even without an account so the locked cards get their veil at startup.
        RefreshAccountUi();
    }

    /// <summary>Libera assinaturas ao fechar a janela.</summary>
    protected override void OnClosed(EventArgs e)
    {
        if (_account is not null)
        {
            // Unsubscribing stops the view model from keeping a reference to this closed window.
            _account.PropertyChanged -= OnAccountPropertyChanged;
        }
        base.OnClosed(e);
    }

    /// <summary>Reage a mudanças relevantes do estado da conta.</summary>
    private void OnAccountPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only properties that affect the avatar, tooltip or the card locks trigger a refresh. Any
        // other property change is ignored.
        if (e.PropertyName is not (nameof(AccountViewModel.IsLoggedIn)
            or nameof(AccountViewModel.Features)
            or nameof(AccountViewModel.UserEmail)
            or nameof(AccountViewModel.UserName)
            or nameof(AccountViewModel.UserInitials)
            or nameof(AccountViewModel.ToolTipText)))
        {
            return;
        }

        // PropertyChanged can be raised on any thread, so the refresh is posted to the UI thread
        // before any control is touched.
        Avalonia.Threading.Dispatcher.UIThread.Post(RefreshAccountUi);
    }

    /// <summary>Abre o painel inline da conta pelo botão superior direito.</summary>
    private void Account_Click(object? sender, RoutedEventArgs e)
    {
        _account?.OpenModalCommand.Execute().Subscribe();
    }

    /// <summary>Atualiza avatar, iniciais e disponibilidade das máquinas travadas.</summary>
    private void RefreshAccountUi()
    {
        // Comparing with true treats a missing view model as logged out.
        var loggedIn = _account?.IsLoggedIn == true;
        AccountInitials.Text = _account?.UserInitials ?? string.Empty;
        AccountInitials.IsVisible = loggedIn;
        AccountGuestIcon.IsVisible = !loggedIn;
        ToolTip.SetTip(AccountButton, _account?.ToolTipText ?? "Entrar na conta Nexo");

        ApplyPulsaAccess();
        ApplyUltraAccess();
    }

    /// <summary>
    /// A Pulsa está desbloqueada quando a linha está disponível para as
    /// features da conta.
    /// </summary>
    private bool IsPulsaUnlocked =>
        MachineLines.IsAvailable(MachineLine.Pulsa, _account?.Features ?? FeatureSet.Empty);

    /// <summary>
    /// A Ultra está desbloqueada quando a linha está disponível para as
    /// features da conta.
    /// </summary>
    private bool IsUltraUnlocked =>
        MachineLines.IsAvailable(MachineLine.Ultra, _account?.Features ?? FeatureSet.Empty);

    /// <summary>Aplica o aspecto de trava sobre o card Pulsa.</summary>
    private void ApplyPulsaAccess()
    {
        var unlocked = IsPulsaUnlocked;
        // A interação visual/clique vive sobre o host do card.
        PulsaCard.IsEnabled = unlocked;
        PulsaCard.Cursor = unlocked ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        PulsaComingSoonVeil.IsVisible = !unlocked;
    }

    /// <summary>Aplica o aspecto de trava sobre o card Ultra, igual ao fluxo de Pulsa.</summary>
    private void ApplyUltraAccess()
    {
        var unlocked = IsUltraUnlocked;
        UltraCard.IsEnabled = unlocked;
        UltraCard.Cursor = unlocked ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        UltraComingSoonVeil.IsVisible = !unlocked;
    }

    private void ApplyTheme(string theme)
    {
        // Any value other than "Dark", including null or empty, falls back to Light. The icon
        // shows the theme the button would switch to.
        var isDark = theme == "Dark";
        RequestedThemeVariant = isDark ? ThemeVariant.Dark : ThemeVariant.Light;
        ThemeIcon.Kind = isDark ? PackIconLucideKind.SunMedium : PackIconLucideKind.MoonStar;
        RefreshBackgroundPattern();
    }

    /// <summary>
    /// Reaplica o padrão de fundo com os pincéis do tema efetivo.
    /// </summary>
    private void RefreshBackgroundPattern()
    {
        // Only a DrawingBrush wrapping a DrawingGroup is rebuilt. Otherwise the fill is left
        // untouched. Children that are not GeometryDrawing are dropped from the copy.
        if (BackgroundGrid.Fill is not DrawingBrush source ||
            source.Drawing is not DrawingGroup sourceDrawing)
        {
            return;
        }

        var inset = FindThemeBrush("DueInsetBrush");
        var line = FindThemeBrush("DueGridLineBrush");
        var strongLine = FindThemeBrush("DueGridLineStrongBrush");
        var drawing = new DrawingGroup();

        foreach (var sourceDrawing2 in sourceDrawing.Children.OfType<GeometryDrawing>())
        {
            // Stroked shapes keep their thickness but take the grid line brush. Unstroked ellipses
            // are filled with the strong line brush, and other shapes with the inset brush. A
            // missing resource gives a null brush, so that shape draws nothing.
            drawing.Children.Add(new GeometryDrawing
            {
                Geometry = sourceDrawing2.Geometry,
                Pen = sourceDrawing2.Pen is Pen pen
                    ? new Pen(line, pen.Thickness)
                    : null,
                Brush = sourceDrawing2.Pen is not null
                    ? null
                    : sourceDrawing2.Geometry is EllipseGeometry ? strongLine : inset
            });
        }

        BackgroundGrid.Fill = new DrawingBrush
        {
            Drawing = drawing,
            TileMode = source.TileMode,
            DestinationRect = source.DestinationRect,
            Stretch = source.Stretch,
            Opacity = source.Opacity
        };
    }

    private IBrush? FindThemeBrush(string key)
    {
        // Lookup is against the effective variant. ApplyTheme sets RequestedThemeVariant before
        // calling RefreshBackgroundPattern so the new theme's brushes are found.
        return this.TryFindResource(key, ActualThemeVariant, out var value)
            ? value as IBrush
            : null;
    }

    // Click no ThemeButton
    private void ToggleTheme_Click(object? sender, RoutedEventArgs e)
    {
        // The toggle reads the window's current variant, not the saved setting.
        var newTheme = RequestedThemeVariant == ThemeVariant.Dark ? "Light" : "Dark";

        ApplyTheme(newTheme);
        Globals.UserSettings.AppSettings.PreferredTheme = newTheme;
        SettingsManager.Instance.Save(Globals.UserSettings);
    }

    // Click no CloseButton
    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    // Hover enter no card
    private void CardHoverEnter(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.BorderBrush = new SolidColorBrush(Color.Parse("#00E0FF"));
            // The scale origin is set to the centre so the card grows evenly in place.
            border.RenderTransform = new ScaleTransform(1.05, 1.05);
            border.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        }
    }

    // Hover exit no card
    private void CardHoverExit(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (sender is Border border)
        {
            border.BorderBrush = new SolidColorBrush(Color.Parse("#2A2F38"));
            border.RenderTransform = new ScaleTransform(1, 1);
        }
    }

    // ------------------------------- Start CARD -------------------------------
    private async void Start_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        await LoadMachineAsync(
            machineName: "Cartesiano",
            line: MachineLine.Start,
            selectedCard: StartCard,
            windowFactory: () => App.Services!.GetRequiredService<CartesianWindow>());
    }

    // ------------------------------- Flow CARD -------------------------------
    private async void Flow_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Flow compartilha a mesma janela Cartesiano.
        await LoadMachineAsync(
            machineName: "Cartesiano",
            line: MachineLine.Flow,
            selectedCard: FlowCard,
            windowFactory: () => App.Services!.GetRequiredService<CartesianWindow>());
    }

    // --------------------------------- Pulsa CARD --------------------------------
    private async void Pulsa_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Bloqueio real: mesmo se o host continuar clicável atrás da veil, sem a
        // linha Pulsa não abre a janela Galvo.
        if (!IsPulsaUnlocked)
            return;

        // The host is passed, not PulsaCard, because BeginLoadingState compares against the host
        // list. Otherwise no card would stay at full opacity.
        await LoadMachineAsync(
            machineName: "Galvo",
            line: MachineLine.Pulsa,
            selectedCard: PulsaCardHost,
            windowFactory: () => App.Services!.GetRequiredService<GalvoWindow>());
    }

    // --------------------------------- Ultra CARD --------------------------------
    private async void Ultra_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // Mesma regra da Pulsa.
        if (!IsUltraUnlocked)
            return;

        await LoadMachineAsync(
            machineName: "Galvo",
            line: MachineLine.Ultra,
            selectedCard: UltraCardHost,
            windowFactory: () => App.Services!.GetRequiredService<GalvoWindow>());
    }

    private void LinkCard_Click(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        // The sender's Tag must be a non-blank string. Anything else does nothing.
        if (sender is not Border { Tag: string url } || string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            // UseShellExecute is required on .NET to hand a URL to the system's default handler.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Mantemos a splash estável se o navegador não puder ser aberto.
        }
    }

    private async Task LoadMachineAsync(
        string machineName,
        MachineLine line,
        Control selectedCard,
        Func<Window> windowFactory)
    {
        // Re-entry guard. A second card click during loading is ignored. The flag is never cleared
        // here because a successful load closes this window.
        if (!BeginLoadingState(selectedCard))
            return;

        // StartupChoice is only overwritten when the box is ticked. StartupLine is always
        // recorded. Both are saved before the machine window is created.
        if (RememberChoiceCheckBox.IsChecked == true)
        {
            Globals.UserSettings.AppSettings.StartupChoice = machineName;
        }
        Globals.UserSettings.AppSettings.StartupLine = line.ToString();
        SettingsManager.Instance.Save(Globals.UserSettings);

        await UpdateProgressAsync(12);
        await Task.Delay(120);
        await UpdateProgressAsync(34);
        await Task.Delay(120);
        await UpdateProgressAsync(58);
        await Task.Delay(80);

        // The window is resolved after 58% so its construction cost falls inside the visible
        // progress.
        var machineWindow = windowFactory();

        await UpdateProgressAsync(86);

        // Shown before this window closes, so there is never a moment with neither window open.
        machineWindow.Show();

        await UpdateProgressAsync(100);
        await Task.Delay(120);
        Close();
    }

    private bool BeginLoadingState(Control selectedCard)
    {
        if (_isLoading)
            return false;

        _isLoading = true;
        LoadingContainer.Opacity = 1;
        LoadingProgressBar.Value = 0;
        LoadingPercentText.Text = "0%";
        // Every card stops taking hits so no other load can start. Only the chosen one stays fully
        // opaque.
        foreach (var card in new Control[] { StartCard, FlowCard, PulsaCardHost, UltraCardHost })
        {
            card.IsHitTestVisible = false;
            card.Opacity = card == selectedCard ? 1 : 0.75;
        }

        return true;
    }

    private async Task UpdateProgressAsync(double progress)
    {
        LoadingProgressBar.Value = progress;
        LoadingPercentText.Text = $"{progress:0}%";
        // Awaiting an empty Render-priority dispatch lets the bar and text repaint before the
        // following delay.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Render);
        await Task.Yield();
    }
}
