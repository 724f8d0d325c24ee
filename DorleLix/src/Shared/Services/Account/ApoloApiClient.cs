/*
 * Wraps the cloud auth endpoints and turns every failure into ApoloApiException, which carries a
 * Portuguese message for the user and, when a response arrived, its status code. Each public call
 * hands a request-building lambda to SendAsync, which maps timeouts and connection failures to
 * exceptions without a status. ReadAsync then disposes the response, turns non-success statuses
 * into exceptions through ExtractErrorMessage, and deserializes the body with the shared JSON
 * options. LogoutAsync checks only the status. Each instance fixes its HttpClient base address and
 * timeout in the constructor, so it reads the environment variable only there.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Account
{
    /// <summary>
    /// Cliente HTTP da Apolo, a nuvem usada para o login. Endpoints: auth/login, auth/refresh,
    /// auth/logout, auth/forgot-password e users/me. Mensagens de erro em <see cref="ApoloApiException"/>.
    /// </summary>
    public class ApoloApiClient
    {
        public const string BaseUrl = "https://cloud.example/api/";

        /// <summary>
        /// When this environment variable holds a non-empty value it replaces BaseUrl; an empty
        /// value counts as unset.
        /// </summary>
        public const string BaseUrlVariable = "DORLELIX_APOLO_URL";

        /// <summary>Fonte única do endereço do serviço.</summary>
        public static string ResolveBaseUrl() =>
            Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : BaseUrl;

        /// <summary>Prazo de cada chamada. 20s cobre uma resposta lenta sem travar a tela para sempre.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// camelCase writes the anonymous request bodies with lower-case keys, and case-insensitive
        /// matching lets response fields bind whatever their casing.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        private readonly HttpClient _http;

        public ApoloApiClient(HttpMessageHandler? handler = null, TimeSpan? timeout = null)
        {
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            // Relative paths such as "auth/login" have no leading slash, so the base's last path
            // segment is kept only when the base ends with a slash, as BaseUrl does.
            _http.BaseAddress = new Uri(ResolveBaseUrl());
            // When this per-request limit elapses, HttpClient raises TaskCanceledException, which
            // SendAsync reports as a slow server.
            _http.Timeout = timeout ?? DefaultTimeout;
        }

        public async Task<ApoloAuthResult> LoginAsync(string email, string password)
        {
            // The inner await yields the response or a connection exception; the outer one reads,
            // checks and deserializes it.
            return await ReadAsync<ApoloAuthResult>(await SendAsync(() => _http.PostAsJsonAsync("auth/login", new { email, password }, JsonOptions)));
        }

        public async Task<ApoloAuthResult> RefreshAsync(string refreshToken)
        {
            return await ReadAsync<ApoloAuthResult>(await SendAsync(() => _http.PostAsJsonAsync("auth/refresh", new { refreshToken }, JsonOptions)));
        }

        /// <summary>
        /// Unlike the other calls, a successful body is ignored, and the using declaration disposes
        /// the response.
        /// </summary>
        public async Task LogoutAsync(string refreshToken)
        {
            using var response = await SendAsync(() => _http.PostAsJsonAsync("auth/logout", new { refreshToken }, JsonOptions));
            if (!response.IsSuccessStatusCode)
                throw new ApoloApiException(ExtractErrorMessage(await response.Content.ReadAsStringAsync(), response.StatusCode), response.StatusCode);
        }

        public async Task<string?> RequestPasswordResetAsync(string email)
        {
            var response = await ReadAsync<ForgotPasswordResponse>(await SendAsync(() =>
                    _http.PostAsJsonAsync("auth/forgot-password", new { email }, JsonOptions)));
            // The server's text wins; the fixed text is used only when a successful body has no
            // message field.
            return response.Message ?? "Se o e-mail informado existir, enviaremos instruções para redefinir a senha.";
        }

        public async Task<ApoloUser> GetMeAsync(string token)
        {
            return await ReadAsync<ApoloUser>(await SendAsync(() =>
            {
                var request = new HttpRequestMessage(HttpMethod.Get, "users/me");
                // The token goes on this request rather than on the shared client, so concurrent
                // calls with different tokens do not interfere.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                return _http.SendAsync(request);
            }));
        }

        /// <summary>
        /// Shape of an error body: a top-level error text and an optional list of per-field issues.
        /// </summary>
        private class ApiErrorResponse
        {
            public string? Error { get; set; }
            public ApiErrorIssue[]? Issues { get; set; }
        }

        private class ApiErrorIssue
        {
            public string? Path { get; set; }
            public string? Message { get; set; }
        }

        private class ForgotPasswordResponse
        {
            public string? Message { get; set; }
        }

        /// <summary>
        /// Envolve a chamada e troca falhas de conexão e de tempo por <see cref="ApoloApiException"/>,
        /// com mensagem em português. Uma falha *de dentro* da API (401, 422, 429) é uma resposta de
        /// resultado e nunca passa por aqui.
        /// </summary>
        private static async Task<HttpResponseMessage> SendAsync(Func<Task<HttpResponseMessage>> send)
        {
            try
            {
                return await send();
            }
            catch (TaskCanceledException)
            {
                // No cancellation token is passed to the send lambdas, so this catch reports the
                // client timeout.
                throw new ApoloApiException("O servidor demorou para responder. Tente novamente.");
            }
            catch (HttpRequestException)
            {
                // No status code is attached, so callers that look for Unauthorized treat this as
                // a temporary failure, not as a rejected session.
                throw new ApoloApiException("Não foi possível conectar ao servidor. Verifique sua internet.");
            }
        }

        private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
        {
            using (response)
            {
                // The body is read before the status check because error messages are extracted
                // from it too.
                string json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new ApoloApiException(ExtractErrorMessage(json, response.StatusCode), response.StatusCode);

                try
                {
                    // A literal null body deserializes to null and is handled the same way as
                    // malformed JSON.
                    return JsonSerializer.Deserialize<T>(json, JsonOptions) ?? throw new JsonException();
                }
                catch (JsonException)
                {
                    // This exception carries no status code, even though the HTTP call itself
                    // succeeded.
                    throw new ApoloApiException("Resposta inesperada do servidor.");
                }
            }
        }

        private static string ExtractErrorMessage(string json, HttpStatusCode status)
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<ApiErrorResponse>(json, JsonOptions);
                // Only the first issue counts: issues with messages "A" and "B" yield "A". When
                // the first issue's message is blank, the top-level error is used instead.
                var issue = parsed?.Issues is { Length: > 0 } ? parsed.Issues[0].Message : null;
                if (!string.IsNullOrWhiteSpace(issue))
                    return issue!;
                if (!string.IsNullOrWhiteSpace(parsed?.Error))
                    return parsed!.Error!;
            }
            catch (JsonException)
            {
                // segue para a mensagem genérica por código de status
            }

            // Reached when the body is empty or unparseable, or has neither text. For example, a
            // 401 with an empty body becomes the session-expired message.
            return status switch
            {
                HttpStatusCode.Unauthorized => "Sessão expirada. Entre novamente.",
                HttpStatusCode.TooManyRequests => "Muitas tentativas. Aguarde um instante e tente novamente.",
                _ => "Erro ao comunicar com o servidor.",
            };
        }
    }

    /// <summary>
    /// Falha numa chamada da API, com mensagem já em português para exibir ao usuário e o código
    /// HTTP quando houver resposta.
    /// </summary>
    public class ApoloApiException : Exception
    {
        /// <summary>
        /// Null when no usable response existed: timeouts, connection failures and unreadable
        /// successful bodies.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }

        public ApoloApiException(string message, HttpStatusCode? statusCode = null) : base(message)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>Usuário da nuvem Apolo. Espelho do JSON do servidor.</summary>
    public class ApoloUser
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;

        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class ApoloAuthResult
    {
        public string Token { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty user, so a response without a user field still gives non-null Name
        /// and Email.
        /// </summary>
        public ApoloUser User { get; set; } = new();
    }
}
