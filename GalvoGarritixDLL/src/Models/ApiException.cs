/*
 * Exception for a failed API call. It keeps the status code and the raw API message, and turns
 * that message into a numeric error code and a Portuguese text for users. The translation runs
 * once in the constructor, so ErrorCode and UserFriendlyMessage never change afterwards.
 */
namespace GalvoGarritixDLL.Models
{
    using System;
    using System.Collections.Generic;

    public class ApiException : Exception
    {
        public int StatusCode { get; }
        public string ApiMessage { get; }
        public int ErrorCode { get; }
        public string UserFriendlyMessage { get; }

        public ApiException(string message, int statusCode) : base(message)
        {
            StatusCode = statusCode;
            ApiMessage = message;

            var (code, friendly) = TranslateError(message);
            ErrorCode = code;
            UserFriendlyMessage = friendly;
        }

        /// <summary>
        /// Matches the whole message exactly, ignoring only letter case; any other wording, such as
        /// a missing final period or extra spaces, falls back to (-1, generic text). Example:
        /// "could not connect to the lmc controller." gives (4, "Não há conexão com a máquina.").
        /// The table is rebuilt on every call.
        /// </summary>
        private (int code, string friendly) TranslateError(string apiMessage)
        {
            var dictionary = new Dictionary<string, (int, string)>(StringComparer.OrdinalIgnoreCase)
            {
                { "Settings file path not provided.", (0, "O caminho do arquivo de configurações não foi fornecido.") },
                { "Settings file path not set.", (1, "O caminho do arquivo de configurações não foi definido.") },
                { "GCode file path not provided.", (2, "O caminho do arquivo GCode não foi fornecido.") },
                { "GCode file path not set.", (3, "O caminho do arquivo GCode não foi definido.") },
                { "Could not connect to the LMC controller.", (4, "Não há conexão com a máquina.") },
                { "Machine parameters not set.", (5, "Os parâmetros da máquina não foram definidos.") },
                { "SVG file path not provided.", (6, "O caminho do arquivo SVG não foi fornecido.") },
                { "SVG file path not set.", (7, "O caminho do arquivo SVG não foi definido.") },
                { "Correction file path not provided.", (8, "O caminho do arquivo de correção não foi fornecido.") },
                { "Correction file path not set.", (9, "O caminho do arquivo de correção não foi definido.") },
                { "An unknown error occurred.", (-1, "Ocorreu um erro inesperado.") }
            };

            // The explicit "An unknown error occurred." entry and this fallback give the same
            // result, so any unknown text also ends up as -1.
            if (!dictionary.TryGetValue(apiMessage, out var result))
                return (-1, "Ocorreu um erro inesperado.");

            return result;
        }
    }

}
