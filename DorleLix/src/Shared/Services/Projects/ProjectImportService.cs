using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Avalonia.Threading;
using DorleLix.Modules.Shared.Services.Account;
using static DorleLix.Modules.Shared.Utils.Common;
using ReactiveUI;

namespace DorleLix.Modules.Shared.Services.Projects
{
    /// <summary>
    /// Baixa um arquivo de projeto do servidor (GET project/{id}/file) e entrega o caminho local para
    /// quem vai abrir no editor — o ponto de entrada do fluxo "abrir projeto" vindo do portal web.
    /// </summary>
    public class ProjectImportService : ReactiveObject
    {
        private const string ApiBaseUrl = "https://api.priderio.example/";

        public const string BaseUrlVariable = "DORLELIX_PROJECTS_URL";

        /// <summary>Fonte única do endereço do serviço.</summary>
        public static string ResolveBaseUrl() =>
            Environment.GetEnvironmentVariable(BaseUrlVariable) is { Length: > 0 } url ? url : ApiBaseUrl;

        private readonly HttpClient _http;
        private readonly AccountSession _session;

        private string _statusMessage;

        /// <summary>
        /// Mensagem de progresso do import em andamento. Null = nenhuma.
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            private set { this.RaiseAndSetIfChanged(ref _statusMessage, value); }
        }

        public ProjectImportService(AccountSession session, HttpMessageHandler? handler = null)
        {
            _session = session;
            // An injected handler replaces the HTTP layer; without one, the client creates its own
            // default handler.
            _http = handler != null ? new HttpClient(handler) : new HttpClient();
            _http.BaseAddress = new Uri(ResolveBaseUrl());
            // SendAsync buffers the whole body before it returns, so this two-minute limit covers
            // the download and not just the headers. A timeout surfaces as an exception and ends
            // in the generic failure message.
            _http.Timeout = TimeSpan.FromMinutes(2);
        }

        /// <summary>
        /// Disparado na UI thread (Avalonia.Threading.Dispatcher.UIThread) quando o arquivo termina de
        /// baixar, com o caminho local salvo. Quem for abrir no editor deve assinar este evento, não
        /// chamar ProjectImportService direto na thread de rede.
        /// </summary>
        public event Func<string, Task>? SvgImported;

        public event Action<string>? ImportFailed;

        /// <param name="projectId">id do projeto do portal (ex.: "142").</param>
        /// <param name="token">
        /// Token de acesso a usar. Com ele, a chamada usa esse token e ele não é renovado. Sem ele, usa o
        /// token da sessão do editor, renovado uma vez se a resposta for 401.
        /// </param>
        /// <param name="projectName">
        /// Dica de nome de arquivo (PortalOpenProjectMessage.ProjectName). Vence o Content-Disposition da
        /// resposta e o id como último recurso.
        /// </param>
        /// <returns>
        /// true se o arquivo baixou e foi entregue a SvgImported; false em qualquer falha, avisada por
        /// ImportFailed.
        /// </returns>
        public async Task<bool> ImportAsync(string projectId, string token = null, string projectName = null)
        {
            if (string.IsNullOrWhiteSpace(projectId))
            {
                Fail("Projeto inválido.");
                return false;
            }

            // A blank token means the session token is used and may be renewed. A non-blank token
            // is sent exactly as given.
            var usesAppSession = string.IsNullOrWhiteSpace(token);
            var authToken = usesAppSession
                ? await _session.GetAccessTokenAsync()
                : token;

            if (string.IsNullOrWhiteSpace(authToken))
            {
                Fail("Entre na sua conta Orbe para abrir projetos do portal.");
                return false;
            }

            SetStatus("Baixando o projeto do portal...");
            try
            {
                var response = await DownloadAsync(projectId, authToken);

                // Só o token da sessão do editor é renovado após um 401, e apenas quando a renovação
                // devolve um token; um token passado explicitamente não é trocado.
                if (response.StatusCode == HttpStatusCode.Unauthorized && usesAppSession)
                {
                    // The retry happens at most once. If the second attempt also returns 401, the
                    // expired-session message is shown.
                    var renewed = await _session.RenewAfterUnauthorizedAsync(authToken);
                    if (renewed != null)
                    {
                        // The first response is disposed before it is replaced, because the using
                        // below only covers the final response.
                        response.Dispose();
                        response = await DownloadAsync(projectId, renewed);
                    }
                }

                using (response)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Fail(MessageForStatus(response.StatusCode));
                        return false;
                    }

                    var fileName = ResolveFileName(projectName, response, projectId);
                    var localPath = Path.Combine(DownloadDirectory(), fileName);
                    // File.Create overwrites an existing file with the same name, so importing the
                    // same project again replaces the earlier download.
                    await using (var file = File.Create(localPath))
                    {
                        await response.Content.CopyToAsync(file);
                    }

                    // Post does not wait for the handler. ImportAsync returns true as soon as the
                    // file is saved, even if SvgImported later throws. StatusMessage is cleared in
                    // finally either way.
                    Dispatcher.UIThread.Post(async () =>
                    {
                        StatusMessage = "Preparando o arquivo para a área de trabalho...";
                        try
                        {
                            if (SvgImported != null)
                            {
                                await SvgImported(localPath);
                            }
                        }
                        catch (Exception)
                        {
                            ImportFailed?.Invoke("Não foi possível abrir o projeto baixado.");
                        }
                        finally
                        {
                            StatusMessage = null;
                        }
                    });

                    return true;
                }
            }
            catch (Exception)
            {
                // This covers network errors, timeouts and file write failures. The exception
                // detail never reaches the user.
                Fail("Não foi possível baixar o projeto. Verifique sua conexão e tente novamente.");
                return false;
            }
        }

        private async Task<HttpResponseMessage> DownloadAsync(string projectId, string authToken)
        {
            // Escaping keeps the id a single path segment, so a '/' or '?' in it cannot change the
            // route.
            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                $"project/{Uri.EscapeDataString(projectId)}/file");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
            return await _http.SendAsync(request);
        }

        public void SetStatus(string message)
        {
            // Can be called from any thread; the property change always happens on the UI thread.
            Dispatcher.UIThread.Post(() => StatusMessage = message);
        }

        private void Fail(string message)
        {
            // Failures reach ImportFailed on the UI thread, and the progress message is cleared
            // first.
            Dispatcher.UIThread.Post(() =>
            {
                StatusMessage = null;
                ImportFailed?.Invoke(message);
            });
        }

        // Os 4xx/5xx são respostas HTTP normais, não exceções, e ganham mensagem própria.
        private static string MessageForStatus(HttpStatusCode status)
        {
            return status switch
            {
                HttpStatusCode.Unauthorized => "Sessão expirada. Entre novamente na sua conta Orbe.",
                HttpStatusCode.PaymentRequired => "Este projeto não está liberado para a sua conta.",
                HttpStatusCode.NotFound => "Projeto não encontrado.",
                _ => $"Não foi possível baixar o projeto (erro {(int)status}).",
            };
        }

        /// <summary>
        /// Subpasta "Portal" da pasta temporária da aplicação (CaminhosDiretorios.BaseTemp), separada dos
        /// arquivos de trabalho do editor.
        /// </summary>
        private static string DownloadDirectory()
        {
            var dir = Path.Combine(CaminhosDiretorios.BaseTemp, "Portal");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Prefere o nome do card do portal (projectName), depois o Content-Disposition da resposta e, por
        /// último, o id. Sempre termina em .svg — o nome "Comercial 5.2" vira "Comercial 5.2.svg", sem
        /// perder o que vem depois do ponto.
        /// </summary>
        private static string ResolveFileName(string? projectName, HttpResponseMessage response, string projectId)
        {
            var preferred = projectName;

            if (string.IsNullOrWhiteSpace(preferred))
            {
                preferred = response.Content.Headers.ContentDisposition?.FileNameStar
                    ?? response.Content.Headers.ContentDisposition?.FileName;
            }

            // A Content-Disposition file name can arrive wrapped in quotes; the quotes and
            // surrounding spaces are stripped.
            preferred = preferred?.Trim('"', ' ');

            if (string.IsNullOrWhiteSpace(preferred))
            {
                // The fallback uses the id as sent, e.g. "projeto-142".
                preferred = $"projeto-{projectId}";
            }

            // Invalid file-name characters are removed, not replaced: "Plano: A/B" becomes "Plano
            // AB".
            var sanitized = new string(preferred.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
            if (string.IsNullOrWhiteSpace(sanitized))
            {
                sanitized = $"projeto-{projectId}";
            }

            // Mantém o minúsculo/maiúsculo como o usuário salvou; só evita nomes absurdamente longos.
            const int maxBase = 80;
            // The cut happens before the extension is added, so the result is at most 84
            // characters. A long name that already ends in ".svg" can lose that ending and get it
            // appended again.
            if (sanitized.Length > maxBase)
            {
                sanitized = sanitized[..maxBase];
            }

            if (!sanitized.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            {
                sanitized += ".svg";
            }

            return sanitized;
        }
    }
}
