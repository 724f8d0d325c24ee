/*
 * Sends one feedback ticket per SubmitAsync call as a JSON POST and turns the outcomes it handles
 * into either a FeedbackResult or a FeedbackException that carries a FeedbackFailure category and
 * a user-facing message. The base address is resolved once at construction, from an environment
 * variable when it is set, and the caller supplies the bearer token on each call. Transport errors
 * become Network, HTTP error codes are mapped by Translate, and a success body without an issue
 * key counts as Server. Cancellation through the caller's token is rethrown unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Feedback
{
    /// <summary>
    /// Submits feedback to the serverless feedback function.
    ///
    /// The bearer token is taken as a parameter rather than read from the
    /// session, so this class never reaches for anything global and stays
    /// testable on its own.
    /// </summary>
    public class FeedbackFunctionService : IFeedbackService
    {
        public const string BaseUrl = "https://faas-region.doserverless.co/api/v1/web/fn-YOUR-NAMESPACE-ID/";

        /// <summary>
        /// Read by ResolveBaseUrl; an unset or empty variable falls back to BaseUrl.
        /// </summary>
        public const string BaseUrlVariable = "DORLELIX_FEEDBACK_URL";

        /// <summary>The address the variable gives, else BaseUrl.</summary>
        public static string ResolveBaseUrl() =>
            Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : BaseUrl;

        /// <summary>
        /// This path is relative to the base address, so a base URL taken from the variable also
        /// needs a trailing slash, or its last path segment is replaced instead of extended.
        /// </summary>
        private const string Endpoint = "feedback/submit";

        private readonly HttpClient _http;

        public FeedbackFunctionService()
        {
            // One client serves the whole lifetime of the service. Its 30-second timeout surfaces
            // in SubmitAsync as a TaskCanceledException.
            _http = new HttpClient
            {
                BaseAddress = new Uri(ResolveBaseUrl()),
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        public async Task<FeedbackResult> SubmitAsync(
            FeedbackRequest request,
            string token,
            CancellationToken ct = default)
        {
            // A blank token fails as Unauthorized before any network call is made.
            if (string.IsNullOrWhiteSpace(token))
            {
                throw new FeedbackException(FeedbackFailure.Unauthorized,
                    "Entre na sua conta Orvia para enviar.");
            }

            using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(BuildPayload(request), options: JsonOptions)
            };

            // Set on the message rather than on _http.DefaultRequestHeaders, so
            // the token stays with this one request.
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            HttpResponseMessage response;
            try
            {
                // Catch order matters here. TaskCanceledException derives from
                // OperationCanceledException, so the filtered clause must come first to let the
                // caller's cancellation through. Any other cancellation is then treated as the
                // client timeout.
                response = await _http.SendAsync(message, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A deliberate cancel, not a failure - let it say what it is.
                throw;
            }
            catch (TaskCanceledException)
            {
                // Timeout, not user cancellation.
                throw new FeedbackException(FeedbackFailure.Network,
                    "O servidor demorou para responder. Verifique a internet e tente novamente - seu texto continua aqui.");
            }
            catch (HttpRequestException)
            {
                throw new FeedbackException(FeedbackFailure.Network,
                    "Não foi possível conectar ao servidor. Verifique a internet e tente novamente - seu texto continua aqui.");
            }

            using (response)
            {
                // The body is read before the status check because Translate needs it to build the
                // message for 400 responses.
                var body = await response.Content.ReadAsStringAsync(ct);

                if (!response.IsSuccessStatusCode)
                {
                    throw Translate(response.StatusCode, body);
                }

                // Unparseable JSON gives null here, as does a literal null. Both fall into the
                // Server failure below, along with a missing or blank issueKey.
                var parsed = Deserialize<FeedbackResponseBody>(body);
                if (parsed is null || string.IsNullOrWhiteSpace(parsed.IssueKey))
                {
                    throw new FeedbackException(FeedbackFailure.Server,
                        "Resposta inesperada do servidor.");
                }

                // WebUrl is optional; a missing one becomes an empty string.
                return new FeedbackResult(parsed.IssueKey, parsed.WebUrl ?? string.Empty);
            }
        }

        /// <summary>
        /// The wire asks for "bug" and "feature"; the UI speaks FeedbackKind.
        /// </summary>
        private static object BuildPayload(FeedbackRequest request) =>
            new
            {
                type = request.Kind == FeedbackKind.Bug ? "bug" : "feature",
                summary = request.Summary,
                description = request.Description,
                context = new
                {
                    appVersion = request.Context.AppVersion,
                    module = request.Context.Module,
                    os = request.Context.Os,
                    machine = request.Context.Machine is null ? null : new
                    {
                        model = request.Context.Machine.Model,
                        firmware = request.Context.Machine.Firmware,
                        connection = request.Context.Machine.Connection
                    }
                }
            };

        /// <summary>
        /// For example, 400 becomes Validation with the server's message, 401 becomes Unauthorized,
        /// 429 becomes RateLimited, and 404 and 500 alike become Server.
        /// </summary>
        private static FeedbackException Translate(HttpStatusCode status, string body)
        {
            switch (status)
            {
                case HttpStatusCode.BadRequest:
                    return ValidationFrom(body);
                case HttpStatusCode.Unauthorized:
                    return new FeedbackException(FeedbackFailure.Unauthorized,
                        "Sua sessão expirou. Entre na conta Orvia para enviar - seu texto continua aqui.");
                case HttpStatusCode.TooManyRequests:
                    return new FeedbackException(FeedbackFailure.RateLimited,
                        "Muitos envios seguidos. Aguarde um instante e tente novamente - seu texto continua aqui.");
                default:
                    return new FeedbackException(FeedbackFailure.Server,
                        "O servidor não conseguiu abrir o chamado agora. Tente novamente em alguns minutos - seu texto continua aqui.");
            }
        }

        private static FeedbackException ValidationFrom(string body)
        {
            var error = Deserialize<FeedbackErrorBody>(body);
            // When the body is not JSON or has no message, a generic text asking the user to
            // review the fields is used instead, and Field stays null.
            var message = string.IsNullOrWhiteSpace(error?.Message)
                ? "Revise os campos e tente novamente."
                : error.Message;

            // The server may name the offending field.
            return new FeedbackException(FeedbackFailure.Validation, message, error?.Field);
        }

        /// <summary>
        /// Only JsonException is swallowed, so a malformed body comes back as null. An empty body
        /// also throws JsonException and so gives null.
        /// </summary>
        private static T? Deserialize<T>(string json) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, JsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// CamelCase keeps the anonymous payload's lowercase property names as written.
        /// Case-insensitive matching lets either issueKey or IssueKey fill the response classes.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// The shape of a success body; SubmitAsync requires only issueKey.
        /// </summary>
        private sealed class FeedbackResponseBody
        {
            public string? IssueKey { get; set; }
            public string? WebUrl { get; set; }
        }

        /// <summary>
        /// The shape of a 400 body, read by ValidationFrom.
        /// </summary>
        private sealed class FeedbackErrorBody
        {
            public string? Field { get; set; }
            public string? Message { get; set; }
        }
    }
}
