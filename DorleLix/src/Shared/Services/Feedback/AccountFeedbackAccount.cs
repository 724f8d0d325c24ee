/*
 * Adapts the account layer to IFeedbackAccount. Token reads and renewals go straight to
 * AccountSession, while asking for a login and watching for sign-in go through AccountViewModel.
 */
using System;
using System.Threading.Tasks;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Services.Account;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Services.Feedback
{
    /// <summary>
    /// The one place Feedback's view of the account meets AccountSession and
    /// AccountViewModel.
    /// </summary>
    public class AccountFeedbackAccount : IFeedbackAccount
    {
        private readonly AccountViewModel _account;
        private readonly AccountSession _session;

        public AccountFeedbackAccount(AccountViewModel account, AccountSession session)
        {
            _account = account;
            _session = session;
        }

        public Task<string?> GetTokenAsync() => _session.GetAccessTokenAsync();

        /// <summary>
        /// The refused token is handed to the session unchanged, along with the renewal request.
        /// </summary>
        public Task<string?> RenewTokenAsync(string rejectedToken) =>
            _session.RenewAfterUnauthorizedAsync(rejectedToken);

        /// <summary>
        /// A ReactiveUI command's Execute does nothing until it is subscribed, so Subscribe() is
        /// what opens the modal; its result is discarded.
        /// </summary>
        public void RequestLogin() => _account.OpenModalCommand.Execute().Subscribe();

        public IObservable<System.Reactive.Unit> SignedIn => _account.SignedIn;
    }
}
