/*
 * Holds the bindable state of an account panel: form fields, status messages, profile details,
 * mode flags and the commands a view binds to. Each hand-written property calls
 * RaiseAndSetIfChanged, so it notifies only when the new value differs from the stored one. The
 * [Reactive] properties get the same notification through Fody weaving. Mode flags and profile
 * fields have private setters, so only this class can change them, while a view can write the form
 * inputs and messages directly.
 */
using System.Reactive;
using Avalonia.Media;
using DorleLix.Models.Account;
using DorleLix.Services;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using DorleLix.Services.Account;

namespace DorleLix.Modules.Shared.Components.Account;

// Account/login panel state — swaps between login form, forgot password,
// and profile view based on authentication state
public class AccountViewModel : ReactiveObject
{
    private readonly AccountService? _accountService;
    private readonly VendorRegistrationService? _vendorRegistrationService;

    /// <summary>
    /// Every string starts empty rather than null, so bindings never see null before the first
    /// assignment.
    /// </summary>
    private string _email = "";
    private string _password = "";
    private string _errorMessage = "";
    private string _infoMessage = "";

    // Username field for login — entered by user, not stored
    private string _userName = "";

    // User info shown in profile mode
    private string _userInitials = "";
    private string _userEmail = "";
    private string _memberSince = "";

    public ReactiveCommand<Unit, Unit> CloseModalCommand { get; }
    /// <summary>
    /// The private setter means only this class can turn this off; it starts true.
    /// </summary>
    [Reactive] public bool CanDismissModal { get; private set; } = true;

    // Login form
    [Reactive] public bool IsLoginMode { get; private set; } = true;
    /// <summary>
    /// Starts false, since a bool property defaults to false.
    /// </summary>
    [Reactive] public bool IsBusy { get; private set; }
    public string Email
    {
        get => _email;
        set => this.RaiseAndSetIfChanged(ref _email, value);
    }

    public string Password
    {
        get => _password;
        set => this.RaiseAndSetIfChanged(ref _password, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => this.RaiseAndSetIfChanged(ref _errorMessage, value);
    }

    // Triggers login call to AccountService
    public ReactiveCommand<Unit, Unit> LoginCommand { get; }
    public ReactiveCommand<Unit, Unit> OpenRegisterPageCommand { get; }
    public ReactiveCommand<Unit, Unit> ShowForgotPasswordCommand { get; }
    /// <summary>
    /// Starts false, so login mode (true) is the only mode flag set on creation.
    /// </summary>
    [Reactive] public bool IsForgotMode { get; private set; } = false;
    public string InfoMessage
    {
        get => _infoMessage;
        set => this.RaiseAndSetIfChanged(ref _infoMessage, value);
    }
    // Forgot password
    public ReactiveCommand<Unit, Unit> SendPasswordResetCommand { get; }
    public ReactiveCommand<Unit, Unit> BackToLoginCommand { get; }

    // Profile panel — shown when authenticated
    [Reactive] public bool IsProfileMode { get; private set; } = false;
    /// <summary>
    /// Like UserEmail and MemberSince, this has a private setter, so a view can display it but not
    /// write it.
    /// </summary>
    public string UserInitials
    {
        get => _userInitials;
        private set => this.RaiseAndSetIfChanged(ref _userInitials, value);
    }

    /// <summary>
    /// Unlike the other profile fields, this has a public setter because a view writes it as login
    /// input.
    /// </summary>
    public string UserName
    {
        get => _userName;
        set => this.RaiseAndSetIfChanged(ref _userName, value);
    }

    public string UserEmail
    {
        get => _userEmail;
        private set => this.RaiseAndSetIfChanged(ref _userEmail, value);
    }

    public string MemberSince
    {
        get => _memberSince;
        private set => this.RaiseAndSetIfChanged(ref _memberSince, value);
    }

    public ReactiveCommand<Unit, Unit> RefreshProfileCommand { get; }
    public ReactiveCommand<Unit, Unit> LogoutCommand { get; }
}
