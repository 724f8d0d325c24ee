namespace DorleLix.Modules.Shared.Services.Machine.Connection;

/// <summary>
/// The words shown for an <see cref="XModemOutcome"/> that isn't a success.
/// </summary>
internal static class XModemMessages
{
    /// <summary>
    /// Why an upload failed, phrased for the person at the machine. <paramref name="attempts"/>
    /// is how many times the upload was tried; <paramref name="bytes"/> the size of the file.
    /// </summary>
    public static string Failure(XModemOutcome outcome, int attempts, long bytes)
    {
        // The attempt count is mentioned only when more than one try was made.
        string tried = attempts > 1 ? $" Foram {attempts} tentativas." : string.Empty;
        // Sizes from 1024 bytes up are shown in whole KB, rounded: 1600 bytes gives "2 KB".
        // Smaller files show exact bytes.
        string size = bytes >= 1024L ? $"{bytes / 1024d:0} KB" : $"{bytes} bytes";

        // NotReady omits size and attempts. Failed, Completed and any other outcome take the
        // default wording.
        return outcome switch
        {
            XModemOutcome.CancelledByUser =>
                "Envio cancelado.",
            XModemOutcome.BoardCancelled =>
                "A placa cancelou o recebimento do arquivo (" + size + "): ela desistiu de gravar no cartão SD." + tried +
                " Confira o cartão SD e o cabo. Para arquivos grandes, use o Wi-Fi ou ligue o streaming USB em Configurações > Máquina e conexão.",
            XModemOutcome.NoProgress =>
                "A placa parou de responder durante o envio do arquivo (" + size + ")." + tried +
                " Confira o cabo USB e o cartão SD. Para arquivos grandes, use o Wi-Fi ou ligue o streaming USB em Configurações > Máquina e conexão.",
            XModemOutcome.NotReady =>
                "A placa não confirmou que estava pronta para receber o arquivo. Confira a conexão USB e se não há um trabalho em andamento.",
            _ =>
                "A placa recusou o envio do arquivo (" + size + ")." + tried +
                " Para arquivos grandes, use o Wi-Fi ou ligue o streaming USB em Configurações > Máquina e conexão."
        };
    }
}
