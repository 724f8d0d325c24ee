using System;

namespace DorleLix.Modules.Shared.Services.Feedback
{
    /// <summary>
    /// The connection names sent with a ticket.
    /// </summary>
    public static class FeedbackConnection
    {
        /// <summary>
        /// These strings go on the wire exactly as written.
        /// </summary>
        public const string Wifi = "wifi";
        public const string Usb = "usb";
    }

    public record FeedbackMachine(
        string? Model,
        string? Firmware,
        string? Connection);

    /// <summary>
    /// The version, the module, the OS and the machine - carried as fields rather
    /// than baked into the description text.
    /// </summary>
    public record FeedbackContext(
        string AppVersion,
        string? Module,
        string Os,
        FeedbackMachine? Machine);

    public record FeedbackRequest(
        FeedbackKind Kind,
        string Summary,
        string Description,
        FeedbackContext Context);

    /// <summary>
    /// WebUrl is empty, not null, when the server gave none.
    /// </summary>
    public record FeedbackResult(string IssueKey, string WebUrl);

    /// <summary>
    /// Callers route on this value rather than on the message text, which is user-facing
    /// Portuguese.
    /// </summary>
    public enum FeedbackFailure { Validation, Unauthorized, RateLimited, Server, Network }

    public class FeedbackException : Exception
    {
        public FeedbackFailure Failure { get; }

        /// <summary>Set for a Validation failure the server could name.</summary>
        public string? Field { get; }

        /// <summary>
        /// Field defaults to null. In the submit path, only the Validation failure passes one.
        /// </summary>
        public FeedbackException(FeedbackFailure failure, string message, string? field = null) : base(message)
        {
            Failure = failure;
            Field = field;
        }
    }
}
