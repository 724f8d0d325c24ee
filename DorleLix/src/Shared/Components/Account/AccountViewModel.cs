/*
 * Drives the account modal and the signed-in state for the UI. It mirrors the shared
 * AccountSession into reactive properties, derives mode flags, titles, initials and the feature
 * set from them, and exposes commands for login, password reset, profile refresh and logout.
 * Session changes come in through the session's Changed event and are handled by ApplySessionState
 * on the UI thread. That method either fills the signed-in fields or clears them and asks
 * SetBlockingState whether login must be forced. When login is forced while MachineActivity
 * reports busy, opening the modal waits in _modalDeferredByMachine until the machine goes idle.
 */
using System;
using Avalonia.Threading;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Services.Account;
using DorleLix.Modules.Shared.Utils;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Components.Account
{
    public class AccountViewModel : ViewModelBase
    {
        private readonly AccountSession _session;
        private readonly ApoloApiClient _api;
        /// <summary>
        /// Emits on each move into a signed-in state: after LoginAsync succeeds, and when
        /// ApplySessionState finds a session while LoginRequired was set. It is never completed
        /// here.
        /// </summary>
        private readonly Subject<Unit> _signedIn = new();

        /// <summary>
        /// Set only when a logged-in session ended through ServerRejected or LocalExpired. Logout
        /// clears IsLoggedIn first, so the later ApplySessionState takes the not-logged-in branch
        /// and shows no message.
        /// </summary>
        private const string SessionEndedMessage = "Sua sessão expirou. Entre novamente.";

        [Reactive] public bool IsModalOpen { get; set; }
        [Reactive] public AccountModalMode Mode { get; set; }
        [Reactive] public string Email { get; set; }
        [Reactive] public string Password { get; set; }
        [Reactive] public string ErrorMessage { get; set; }
        [Reactive] public string InfoMessage { get; set; }
        /// <summary>
        /// Set to true by LoginAsync and ApplySessionState, and back to false only in
        /// ClearSignedInState.
        /// </summary>
        [Reactive] public bool IsLoggedIn { get; private set; }

        // Exigir login ≡ abrir o modal. Derivado de SessionPolicy.ShouldBlock.
        [Reactive] public bool LoginRequired { get; private set; }

        /// <summary>
        /// Feeds Features together with IsLoggedIn, and is nulled on logout.
        /// </summary>
        [Reactive] public string SessionToken { get; private set; }
        [Reactive] public string UserName { get; private set; }
        [Reactive] public string UserEmail { get; private set; }
        [Reactive] public string MemberSince { get; private set; }

        // Usada pra diferir a abertura do modal enquanto a máquina está ocupada.
        private bool _modalDeferredByMachine;

        private readonly ObservableAsPropertyHelper<bool> _isLoginMode;
        public bool IsLoginMode => _isLoginMode.Value;

        private readonly ObservableAsPropertyHelper<bool> _isForgotMode;
        public bool IsForgotMode => _isForgotMode.Value;

        private readonly ObservableAsPropertyHelper<bool> _isProfileMode;
        public bool IsProfileMode => _isProfileMode.Value;

        // Modal só fecha com o X quando NÃO exigir login.
        private readonly ObservableAsPropertyHelper<bool> _canDismissModal;
        public bool CanDismissModal => _canDismissModal.Value;

        private readonly ObservableAsPropertyHelper<string> _modalTitle;
        public string ModalTitle => _modalTitle.Value;

        private readonly ObservableAsPropertyHelper<string> _toolTipText;
        public string ToolTipText => _toolTipText.Value;

        private readonly ObservableAsPropertyHelper<string> _userInitials;
        public string UserInitials => _userInitials.Value;

        /// <summary>
        /// True only while logged in with a UserEmail that passes IsPrideRioEmail.
        /// </summary>
        private readonly ObservableAsPropertyHelper<bool> _isPrideRioUser;
        public bool IsPrideRioUser => _isPrideRioUser.Value;

        // Entitlements da sessão viva: logado = FeatureSet do token, deslogado = vazio.
        private readonly ObservableAsPropertyHelper<FeatureSet> _features;
        public FeatureSet Features => _features.Value;
        /// <summary>
        /// Init-only, so it stays fixed for the instance; when true, HasFeature and WhenFeature
        /// report true for every key whatever Features holds.
        /// </summary>
        public bool UnlocksAllFeatures { get; init; }

        public bool HasFeature(string key) => UnlocksAllFeatures || Features.Contains(key);

        // true/false conforme ter a feature; distinto, emite o valor inicial imediatamente.
        public System.IObservable<bool> WhenFeature(string key) =>
            this.WhenAnyValue(x => x.Features)
                .Select(features => UnlocksAllFeatures || features.Contains(key))
                .DistinctUntilChanged();

        /// <summary>
        /// Exposed as IObservable so subscribers cannot push values into the subject.
        /// </summary>
        public IObservable<Unit> SignedIn => _signedIn;

        public ReactiveCommand<Unit, Unit> OpenModalCommand { get; }
        public ReactiveCommand<Unit, Unit> CloseModalCommand { get; }
        public ReactiveCommand<Unit, Unit> LoginCommand { get; }
        public ReactiveCommand<Unit, Unit> ShowForgotPasswordCommand { get; }
        public ReactiveCommand<Unit, Unit> BackToLoginCommand { get; }
        public ReactiveCommand<Unit, Unit> SendPasswordResetCommand { get; }
        public ReactiveCommand<Unit, Unit> RefreshProfileCommand { get; }
        public ReactiveCommand<Unit, Unit> LogoutCommand { get; }
        public ReactiveCommand<Unit, Unit> OpenRegisterPageCommand { get; }

        private readonly ObservableAsPropertyHelper<bool> _isBusy;
        /// <summary>
        /// True while any of the three async commands runs; the synchronous commands do not count.
        /// </summary>
        public bool IsBusy => _isBusy.Value;

        public AccountViewModel(AccountSession session, ApoloApiClient api)
        {
            _session = session;
            _api = api;

            Email = string.Empty;
            Password = string.Empty;
            ErrorMessage = string.Empty;
            InfoMessage = string.Empty;
            UserName = string.Empty;
            UserEmail = string.Empty;
            MemberSince = string.Empty;

            _isLoginMode = this.WhenAnyValue(x => x.Mode)
                .Select(m => m == AccountModalMode.Login)
                .ToProperty(this, x => x.IsLoginMode);

            _isForgotMode = this.WhenAnyValue(x => x.Mode)
                .Select(m => m == AccountModalMode.ForgotPassword)
                .ToProperty(this, x => x.IsForgotMode);

            _isProfileMode = this.WhenAnyValue(x => x.Mode)
                .Select(m => m == AccountModalMode.Profile)
                .ToProperty(this, x => x.IsProfileMode);

            // Feeds CloseModalCommand, so a forced login keeps the modal open until a session
            // exists.
            _canDismissModal = this.WhenAnyValue(x => x.LoginRequired)
                .Select(required => !required)
                .ToProperty(this, x => x.CanDismissModal);

            _modalTitle = this.WhenAnyValue(x => x.Mode)
                .Select(m => m switch
                {
                    AccountModalMode.ForgotPassword => "Recuperar senha",
                    AccountModalMode.Profile => "Minha conta",
                    _ => "Entrar na conta Nimbus"
                })
                .ToProperty(this, x => x.ModalTitle);

            // Logged in, this shows the name and the email on two lines; logged out, it shows the
            // same text as the login title.
            _toolTipText = this.WhenAnyValue(x => x.IsLoggedIn, x => x.UserName, x => x.UserEmail)
                .Select(t => t.Item1 ? $"{t.Item2}\n{t.Item3}" : "Entrar na conta Nimbus")
                .ToProperty(this, x => x.ToolTipText);

            _userInitials = this.WhenAnyValue(x => x.UserName)
                .Select(Initials)
                .ToProperty(this, x => x.UserInitials);

            _isPrideRioUser = this.WhenAnyValue(x => x.IsLoggedIn, x => x.UserEmail, (loggedIn, email) =>
                    loggedIn && IsPrideRioEmail(email))
                .ToProperty(this, x => x.IsPrideRioUser);

            // DistinctUntilChanged relies on FeatureSet equality to skip repeats, so a token
            // refresh that yields equal features does not notify WhenFeature subscribers; before
            // the first value, Features reads as Empty.
            _features = this.WhenAnyValue(x => x.IsLoggedIn, x => x.SessionToken,
                    (loggedIn, token) => loggedIn ? FeatureSet.FromToken(token) : FeatureSet.Empty)
                .DistinctUntilChanged()
                .ToProperty(this, x => x.Features, initialValue: FeatureSet.Empty);

            OpenModalCommand = ReactiveCommand.Create(OpenModal);
            CloseModalCommand = ReactiveCommand.Create(() =>
            {
                // Só fecha se não exigir login.
                if (CanDismissModal)
                {
                    IsModalOpen = false;
                }
            });
            // Exceptions from these async commands go to ThrownExceptions, which are subscribed
            // below, instead of escaping the command.
            LoginCommand = ReactiveCommand.CreateFromTask(LoginAsync);
            SendPasswordResetCommand = ReactiveCommand.CreateFromTask(SendPasswordResetAsync);
            RefreshProfileCommand = ReactiveCommand.CreateFromTask(RefreshProfileAsync);
            ShowForgotPasswordCommand = ReactiveCommand.Create(() =>
            {
                ClearMessages();
                Mode = AccountModalMode.ForgotPassword;
            });
            BackToLoginCommand = ReactiveCommand.Create(() =>
            {
                ClearMessages();
                Mode = AccountModalMode.Login;
            });
            LogoutCommand = ReactiveCommand.Create(Logout);
            OpenRegisterPageCommand = ReactiveCommand.Create(OpenRegisterPage);

            // CombineLatest needs one value from each IsExecuting stream before emitting;
            // ReactiveUI starts each of them with false.
            _isBusy = Observable.CombineLatest(
                    LoginCommand.IsExecuting,
                    SendPasswordResetCommand.IsExecuting,
                    RefreshProfileCommand.IsExecuting,
                    (a, b, c) => a || b || c)
                .ToProperty(this, x => x.IsBusy);

            // ApoloApiException messages are shown as they are; any other exception gets the
            // generic text.
            LoginCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = FriendlyMessage(ex));
            SendPasswordResetCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = FriendlyMessage(ex));
            RefreshProfileCommand.ThrownExceptions.Subscribe(ex => ErrorMessage = FriendlyMessage(ex));

            // Runs before Changed is subscribed, so the initial state is applied synchronously,
            // and changes raised during Restore are not posted a second time.
            RestoreSession();

            // Post moves the handler onto the UI thread, because the bound properties are changed
            // there.
            _session.Changed += () => Dispatcher.UIThread.Post(ApplySessionState);
            MachineActivity.BusyChanged += OnMachineBusyChanged;
        }

        /// <summary>
        /// A logged-in user gets the profile view; everyone else gets the login form.
        /// </summary>
        private void OpenModal()
        {
            ClearMessages();
            Mode = IsLoggedIn ? AccountModalMode.Profile : AccountModalMode.Login;
            IsModalOpen = true;
        }

        /// <summary>
        /// Failures of _session.LoginAsync throw out of here and end up in ErrorMessage. In that
        /// case Password is kept, because it is only cleared after a successful await.
        /// </summary>
        private async Task LoginAsync()
        {
            ClearMessages();

            if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Password))
            {
                ErrorMessage = "Informe e-mail e senha.";
                return;
            }

            // ConfigureAwait(true) resumes on the captured UI context, so the property writes
            // below happen on the UI thread.
            var user = await _session.LoginAsync(Email.Trim(), Password).ConfigureAwait(true);
            Password = string.Empty;
            ApplyUser(user);
            IsLoggedIn = true;
            Mode = AccountModalMode.Profile;
            SessionToken = _session.Current?.Token;
            LoginRequired = false;
            // Cleared so a later idle signal from the machine does not reopen the modal after this
            // login.
            _modalDeferredByMachine = false;
            _signedIn.OnNext(Unit.Default);
        }

        private async Task SendPasswordResetAsync()
        {
            ClearMessages();

            if (string.IsNullOrWhiteSpace(Email))
            {
                ErrorMessage = "Informe o e-mail cadastrado.";
                return;
            }

            // The text returned by the API becomes the info message shown to the user.
            InfoMessage = await _api.RequestPasswordResetAsync(Email.Trim()).ConfigureAwait(true);
        }

        private async Task RefreshProfileAsync()
        {
            ClearMessages();

            // ApplySessionState runs whatever the outcome, so a renewal that ended the session
            // clears the UI. Only the Unavailable outcome sets an error, with a fallback text when
            // result.Message is null.
            var result = await _session.RenewAsync(true).ConfigureAwait(true);
            ApplySessionState();

            if (result.Outcome == SessionRenewal.Unavailable)
            {
                ErrorMessage = result.Message ?? "Não foi possível conectar ao servidor. Verifique sua internet.";
            }
        }

        private void RestoreSession()
        {
            // Gives the session the stored account settings and a callback that saves
            // Globals.UserSettings through SettingsManager.
            _session.Restore(Globals.UserSettings.AccountSettings, () => SettingsManager.Instance.Save(Globals.UserSettings));
            ApplySessionState();

            if (_session.Current is not null)
            {
                // Fire-and-forget; StartSessionAsync swallows exceptions, so the discarded task
                // never faults unobserved.
                _ = StartSessionAsync();
            }
        }

        private async Task StartSessionAsync()
        {
            try
            {
                // Task.Run starts StartAsync off the UI thread; the await returns to the captured
                // context afterwards.
                await Task.Run(() => _session.StartAsync()).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // O relógio de sessão é oportunista; não deve quebrar a janela.
            }
        }

        /// <summary>
        /// Reconciles the view model with _session.Current. This runs after restore, after each
        /// Changed event and after a profile refresh.
        /// </summary>
        private void ApplySessionState()
        {
            var session = _session.Current;

            if (session is null)
            {
                var wasLoggedIn = IsLoggedIn;

                if (wasLoggedIn)
                {
                    ClearSignedInState();
                }
                else if (_session.LastEmail is { Length: > 0 } lastEmail && string.IsNullOrEmpty(Email))
                {
                    Email = lastEmail;
                }

                // Called on every null-session pass, even when the UI was already logged out, so
                // the forced-login rule is re-evaluated each time.
                SetBlockingState(SessionState.NoSession);

                if (wasLoggedIn && (_session.LastEndReason == SessionEndReason.ServerRejected
                    || _session.LastEndReason == SessionEndReason.LocalExpired))
                {
                    ErrorMessage = SessionEndedMessage;
                }

                return;
            }

            IsLoggedIn = true;
            UserName = session.UserName;
            UserEmail = session.UserEmail;

            // The cached user is applied only when its email matches the session's email, ignoring
            // case, so another account's profile and MemberSince are never shown.
            if (_session.LastUser is { } cached
                && string.Equals(cached.Email, session.UserEmail, StringComparison.OrdinalIgnoreCase))
            {
                ApplyUser(cached);
            }

            if (SessionToken != session.Token)
            {
                SessionToken = session.Token;
            }

            _modalDeferredByMachine = false;

            // A session appearing while login was forced closes the modal and announces the
            // sign-in, which is the same result as a successful LoginAsync.
            if (LoginRequired)
            {
                LoginRequired = false;
                IsModalOpen = false;
                ClearMessages();
                _signedIn.OnNext(Unit.Default);
            }
        }

        // Porta de bloqueio (SessionPolicy.ShouldBlock); a abertura do modal é adiada
        // enquanto a máquina está ocupada.
        private void SetBlockingState(SessionState state)
        {
            // Recomputed on every call. When the policy does not block, the method returns without
            // touching IsModalOpen, so an already open modal stays open.
            LoginRequired = SessionPolicy.ShouldBlock(state);

            if (!LoginRequired)
            {
                return;
            }

            // Without a session the profile view has nothing to show, so the view falls back to
            // the login form.
            if (Mode == AccountModalMode.Profile)
            {
                Mode = AccountModalMode.Login;
            }

            if (MachineActivity.IsBusy)
            {
                _modalDeferredByMachine = true;
            }
            else
            {
                IsModalOpen = true;
            }
        }

        /// <summary>
        /// Only the move to idle matters. The checks run inside the posted action, so a login or
        /// unblock that happens before it runs cancels the deferred opening.
        /// </summary>
        private void OnMachineBusyChanged(bool busy)
        {
            if (busy)
            {
                return;
            }

            Dispatcher.UIThread.Post(() =>
            {
                if (!_modalDeferredByMachine || !LoginRequired)
                {
                    return;
                }

                _modalDeferredByMachine = false;
                IsModalOpen = true;
            });
        }

        private void Logout()
        {
            // The local state is cleared right away without waiting for the session's logout to
            // finish.
            _ = _session.LogoutAsync();
            ClearSignedInState();
            SetBlockingState(SessionState.NoSession);
        }

        private void ClearSignedInState()
        {
            // Keeps the account email in the login field so signing back in needs only the
            // password.
            if (!string.IsNullOrEmpty(UserEmail))
            {
                Email = UserEmail;
            }

            IsLoggedIn = false;
            SessionToken = null;
            UserName = string.Empty;
            UserEmail = string.Empty;
            MemberSince = string.Empty;
            Password = string.Empty;
            ClearMessages();
            Mode = AccountModalMode.Login;
        }

        private static void OpenRegisterPage()
        {
            // UseShellExecute hands the address to the OS so it opens in the default browser;
            // failures are ignored.
            const string url = "https://portal.nimbus.example/register";

            try
            {
                var info = new ProcessStartInfo(url)
                {
                    UseShellExecute = true
                };
                Process.Start(info);
            }
            catch (Exception)
            {
                // Falha ao abrir navegador não deve derrubar a UI.
            }
        }

        private void ApplyUser(ApoloUser user)
        {
            UserName = user.Name;
            UserEmail = user.Email;
            // The default CreatedAt yields an empty line. The "/" in the format is the current
            // culture's date separator, so the output can differ by locale.
            MemberSince = user.CreatedAt == default ? string.Empty : $"Cliente desde {user.CreatedAt:dd/MM/yyyy}";
        }

        private void ClearMessages()
        {
            ErrorMessage = string.Empty;
            InfoMessage = string.Empty;
        }

        private static string FriendlyMessage(Exception ex)
        {
            return ex is ApoloApiException apiEx ? apiEx.Message : "Erro inesperado. Tente novamente.";
        }

        private static bool IsPrideRioEmail(string email)
        {
            // Null or blank input is false; otherwise the trimmed address must end with the fixed
            // domain suffix, compared without regard to case.
            return !string.IsNullOrWhiteSpace(email) && email.Trim().EndsWith("@nimbus.example", StringComparison.OrdinalIgnoreCase);
        }

        private static string Initials(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "?";
            }

            // Only plain spaces split words, so a name with tabs counts as one word.
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                return char.ToUpper(parts[0][0]).ToString();
            }

            // The first and last words give the initials: "ab cd ef" gives "AE", "ab" gives "A",
            // and a blank name gives "?" above. char.ToUpper uses the current culture.
            return $"{char.ToUpper(parts[0][0])}{char.ToUpper(parts[^1][0])}";
        }
    }
}
