/*
 * Feedback contracts: its kind, an account that supplies and renews tokens and signals sign-in, a
 * context snapshot, and submission.
 */
using System;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Feedback;

public enum FeedbackKind
{
    Bug,
    Feature
}

public interface IFeedbackAccount
{
    Task<string?> GetTokenAsync();

    /// <summary>
    /// Receives the rejected token and returns a replacement, which may be null.
    /// </summary>
    Task<string?> RenewTokenAsync(string rejectedToken);

    void RequestLogin();

    IObservable<Unit> SignedIn { get; }
}

public interface IFeedbackContextProvider
{
    FeedbackContext Capture();
}

public interface IFeedbackService
{
    Task<FeedbackResult> SubmitAsync(FeedbackRequest request, string token, CancellationToken ct = default);
}
