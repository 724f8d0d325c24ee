using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace DorleLix.Modules.Shared.Services.Plugins.Recraft
{
    /// <summary>
    /// Cliente da API da Recraft: gera uma ilustração vetorial (POST images/generations) e baixa o SVG
    /// do endereço que a resposta traz. O token é o da conta Recraft do usuário, passado a cada chamada.
    /// </summary>
    public class RecraftApiClient
    {
        public const string BaseUrl = "https://external.api.recraft.ai/v1/";

        public const string BaseUrlVariable = "DORLELIX_RECRAFT_URL";

        public static string ResolveBaseUrl() =>
            Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : BaseUrl;

        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _http;

        public RecraftApiClient(HttpMessageHandler? handler = null)
        {
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            _http.BaseAddress = new Uri(ResolveBaseUrl());
            // A generation takes tens of seconds on the server side.
            _http.Timeout = TimeSpan.FromMinutes(2);
        }

        /// <summary>Devolve os bytes do SVG gerado. Falhas chegam como <see cref="RecraftApiException"/>.</summary>
        public async Task<byte[]> GenerateVectorAsync(string prompt, string token)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "images/generations")
                {
                    Content = JsonContent.Create(new { prompt, style = "vector_illustration", model = "recraftv3", n = 1 })
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await _http.SendAsync(request);
                string json = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new RecraftApiException(MessageFor(response.StatusCode, json));

                string? url = JsonSerializer.Deserialize<GenerationResponse>(json, JsonOptions)?.Data is { Length: > 0 } data ? data[0].Url : null;
                if (string.IsNullOrWhiteSpace(url))
                    throw new RecraftApiException("Resposta inesperada da Recraft.");

                // The image address is absolute and carries its own access; no token is sent to it.
                return await _http.GetByteArrayAsync(new Uri(_http.BaseAddress!, url));
            }
            catch (JsonException)
            {
                throw new RecraftApiException("Resposta inesperada da Recraft.");
            }
            catch (TaskCanceledException)
            {
                throw new RecraftApiException("A Recraft demorou para responder. Tente novamente.");
            }
            catch (HttpRequestException)
            {
                throw new RecraftApiException("Não foi possível conectar à Recraft. Verifique sua internet.");
            }
        }

        private static string MessageFor(HttpStatusCode status, string json)
        {
            string? detail = null;
            try
            {
                detail = JsonSerializer.Deserialize<ErrorResponse>(json, JsonOptions)?.Message;
            }
            catch (JsonException)
            {
            }

            return status switch
            {
                HttpStatusCode.Unauthorized => "Token da Recraft inválido. Gere outro na página da sua conta Recraft.",
                HttpStatusCode.PaymentRequired => "Sem créditos na conta Recraft.",
                HttpStatusCode.TooManyRequests => "Muitos pedidos seguidos. Aguarde um instante e tente novamente.",
                _ => string.IsNullOrWhiteSpace(detail) ? $"A Recraft recusou o pedido (erro {(int)status})." : detail!,
            };
        }

        private class GenerationResponse
        {
            public GeneratedImage[]? Data { get; set; }
        }

        private class GeneratedImage
        {
            public string? Url { get; set; }
        }

        private class ErrorResponse
        {
            public string? Message { get; set; }
        }
    }

    /// <summary>Falha ao falar com a Recraft, com a mensagem já pronta para o usuário.</summary>
    public class RecraftApiException : Exception
    {
        public RecraftApiException(string message) : base(message)
        {
        }
    }
}
