namespace DorleLix.Modules.Shared.Components.MachineTests;

public enum MachineTestStatus
{
    NaoExecutado,
    Executando,
    AguardandoConfirmacao,
    Passou,
    Falhou,
    Aviso,
    Pulado
}

/// <summary>
/// The suite shows the tests grouped in this order.
/// </summary>
public enum MachineTestCategory
{
    Comunicacao,
    Sensores,
    Atuadores,
    Movimentacao
}

/// <summary>
/// What a test reports; PrecisaConfirmacaoUsuario asks the operator before the test gets a final
/// status.
/// </summary>
public enum MachineTestResultKind
{
    Passou,
    Falhou,
    Aviso,
    PrecisaConfirmacaoUsuario
}
