using System;
using System.Text.Json;

namespace DorleLix.Modules.Shared.Services.Projects
{
    /// <summary>
    /// Parser do envelope JSON que o portal web manda pelo pipe do WebView2: um objeto com "type" e o
    /// resto do payload.
    ///
    /// Só reconhece "open-project" hoje; outros tipos que um dia cheguem pelo mesmo pipe caem em null
    /// (mensagem inválida para este handler).
    /// </summary>
    public static class PortalWebMessage
    {
        public const string OpenProjectType = "open-project";

        /// <summary>
        /// Lê {"type":"open-project","projectId":"...","projectName":"..."} e devolve o pedido, ou null se
        /// o JSON for ilegível, não for um objeto, o type não bater, ou o projectId faltar/vier vazio.
        /// projectId tanto pode vir como string, quanto como número — ambos viram string.
        /// </summary>
        public static PortalOpenProjectMessage ParseOpenProject(string json)
        {
            // Null, empty and whitespace-only input is rejected before parsing, so
            // JsonDocument.Parse never sees it.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // The document is disposed on every return path; only the strings copied out of it
                // outlive the using.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // The type match ignores case, so "Open-Project" is also accepted.
                if (!root.TryGetProperty("type", out var typeElem) ||
                    typeElem.ValueKind != JsonValueKind.String ||
                    !string.Equals(typeElem.GetString(), OpenProjectType, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                if (!root.TryGetProperty("projectId", out var idElem))
                {
                    return null;
                }

                // A numeric id keeps its raw JSON text: 142 becomes "142", but 1.42e2 stays
                // "1.42e2". Booleans, objects, arrays and null give no id, so the request is
                // rejected.
                var projectId = idElem.ValueKind switch
                {
                    JsonValueKind.String => idElem.GetString(),
                    JsonValueKind.Number => idElem.GetRawText(),
                    _ => null,
                };
                // An id that is only whitespace is rejected the same way as a missing one.
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return null;
                }

                // projectName é só uma dica para o nome do arquivo salvo; ausência ou string vazia não
                // invalida o pedido.
                var projectName = root.TryGetProperty("projectName", out var nameElem) &&
                                  nameElem.ValueKind == JsonValueKind.String
                    ? nameElem.GetString()
                    : null;

                return new PortalOpenProjectMessage(projectId, projectName);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
