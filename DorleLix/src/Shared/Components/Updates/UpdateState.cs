namespace DorleLix.Modules.Shared.Components.Updates;

/// <summary>Estado da atualização, mostrado pelo indicador do rodapé do app.</summary>
public enum UpdateState
{
    /// <summary>
    /// In a normal run the footer goes through Checking, then UpToDate or Available, then
    /// Downloading and Ready.
    /// </summary>
    Idle,                // não foi verificado (ou a última verificação foi desatualizada)
    NotConfigured,       // o build não aponta para o servidor de atualização
    Checking,            // verificando agora
    UpToDate,            // verificado agora, nada novo
    Available,           // verificado agora, há uma versão mais nova
    Downloading,         // baixando o pacote (mostra o percentual)
    Ready,               // pacote pronto – o próximo passo é instalar
    Failed               // não deu para concluir verificando/baixando – tentar de novo
}
