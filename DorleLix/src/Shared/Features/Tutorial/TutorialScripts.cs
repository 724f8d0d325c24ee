/*
 * Holds the fixed step lists of the first-run tutorial, one for galvo machines and one for every
 * other machine type, and hands out the right one by module. Each step carries an id, a phase, a
 * title and body text for the user, the screen target ids it points at, and optionally a
 * placement, a page to open, a status key to watch and action buttons. In both lists the
 * ConnectMachine steps come before the BasicCommands steps.
 */
using System.Collections.Generic;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Features.Tutorial;

/// <summary>
/// Roteiro da tutorial de primeira abertura de cada módulo: conectar a máquina e fazer o
/// primeiro trabalho. Os alvos são os <c>TutorialTarget.Id</c> marcados nas telas.
/// </summary>
public static class TutorialScripts
{
    /// <summary>
    /// Any MachineType other than Galvo gets the cartesian script. The fields it reads are static
    /// readonly and set by the type initializer before the first call, so declaring this method
    /// above them is fine.
    /// </summary>
    public static IReadOnlyList<TutorialStep> For(MachineType module) =>
        module == MachineType.Galvo ? Galvo : Cartesian;

    /// <summary>
    /// Eight steps. The welcome step has no target and is centred; the scan, machines, connect,
    /// load, canvas and generate steps name a page to open. The connect and status steps share the
    /// connection status key.
    /// </summary>
    private static readonly IReadOnlyList<TutorialStep> Cartesian =
    [
        new("welcome", TutorialPhase.ConnectMachine, "Bem-vindo",
            "Em poucos passos você conecta a sua máquina e faz o primeiro trabalho. Você pode pular a qualquer momento e rever este guia nas configurações.",
            [], TutorialPlacement.Center),
        new("scan", TutorialPhase.ConnectMachine, "Encontre a sua máquina",
            "Ligue a máquina e procure por ela pelo Wi-Fi ou pelo cabo USB.",
            ["ScanButtons"], NavigateTo: TutorialPages.Connections),
        new("machines", TutorialPhase.ConnectMachine, "Máquinas encontradas",
            "As máquinas encontradas aparecem aqui. Se a sua não aparecer, confira se ela está ligada e na mesma rede, e procure de novo.",
            ["NoMachines"], NavigateTo: TutorialPages.Connections),
        new("connect", TutorialPhase.ConnectMachine, "Conecte",
            "Escolha a sua máquina e clique em Conectar.",
            ["ConnectButton"], NavigateTo: TutorialPages.Connections, StatusKey: TutorialStatusKeys.Connection),
        new("status", TutorialPhase.ConnectMachine, "Estado da máquina",
            "Aqui você acompanha se a máquina está conectada e pronta.",
            ["RailStatus"], StatusKey: TutorialStatusKeys.Connection),
        new("load", TutorialPhase.BasicCommands, "Abra um desenho",
            "Abra um arquivo (SVG, DXF, PDF ou imagem) ou crie um desenho novo.",
            ["LoadFile"], NavigateTo: TutorialPages.Workspace),
        new("canvas", TutorialPhase.BasicCommands, "Ajuste o desenho",
            "Posicione e dimensione o desenho na área de trabalho. Cada camada tem o seu modo (corte, contorno ou preenchimento), potência e velocidade.",
            ["WorkspaceCanvas"], NavigateTo: TutorialPages.Workspace),
        new("generate", TutorialPhase.BasicCommands, "Gere o trabalho",
            "Quando estiver pronto, gere o trabalho e envie para a máquina na tela de execução.",
            ["GenerateWork"], NavigateTo: TutorialPages.Workspace),
    ];

    /// <summary>
    /// Also eight steps, with the cartesian ids except that a centred driver step, with install and
    /// check actions and the driver status key, follows welcome, and there is no machines step. Its
    /// connect step also points at NoMachines in place of that step. The canvas and generate texts
    /// speak of the marking field and of marking the piece.
    /// </summary>
    private static readonly IReadOnlyList<TutorialStep> Galvo =
    [
        new("welcome", TutorialPhase.ConnectMachine, "Bem-vindo",
            "Em poucos passos você conecta a sua máquina e faz a primeira marcação. Você pode pular a qualquer momento e rever este guia nas configurações.",
            [], TutorialPlacement.Center),
        new("driver", TutorialPhase.ConnectMachine, "Driver da controladora",
            "Na primeira vez, o computador precisa do driver da controladora. Ligue a máquina, conecte o cabo USB e instale o driver.",
            [], TutorialPlacement.Center, StatusKey: TutorialStatusKeys.Driver,
            Actions: [new(TutorialActionKeys.InstallDriver, "Instalar driver"), new(TutorialActionKeys.CheckDriver, "Verificar agora")]),
        new("scan", TutorialPhase.ConnectMachine, "Encontre a sua máquina",
            "Procure pela máquina conectada ao cabo USB.",
            ["ScanButtons"], NavigateTo: TutorialPages.Connections),
        new("connect", TutorialPhase.ConnectMachine, "Conecte",
            "Escolha a sua máquina e clique em Conectar.",
            ["ConnectButton", "NoMachines"], NavigateTo: TutorialPages.Connections, StatusKey: TutorialStatusKeys.Connection),
        new("status", TutorialPhase.ConnectMachine, "Estado da máquina",
            "Aqui você acompanha se a máquina está conectada e pronta.",
            ["RailStatus"], StatusKey: TutorialStatusKeys.Connection),
        new("load", TutorialPhase.BasicCommands, "Abra um desenho",
            "Abra um arquivo (SVG, DXF, PDF ou imagem) ou crie um desenho novo.",
            ["LoadFile"], NavigateTo: TutorialPages.Workspace),
        new("canvas", TutorialPhase.BasicCommands, "Ajuste o desenho",
            "Posicione o desenho dentro do campo de marcação e escolha o modo, a potência e a velocidade de cada camada.",
            ["WorkspaceCanvas"], NavigateTo: TutorialPages.Workspace),
        new("generate", TutorialPhase.BasicCommands, "Gere a marcação",
            "Quando estiver pronto, gere o trabalho e marque a peça na tela de execução.",
            ["GenerateWork"], NavigateTo: TutorialPages.Workspace),
    ];
}
