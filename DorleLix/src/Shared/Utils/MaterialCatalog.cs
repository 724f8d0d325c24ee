using System;
using DorleLix.Modules.Shared.Pages.Materials;
using DorleLix.Modules.Shared.Services.Session;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Entrega listas de materiais a quem não passa pela injeção de dependências (o seletor de
/// material das camadas), com a mesma fábrica e a mesma sessão que o App registra.
/// </summary>
public static class MaterialCatalog
{
    private static Func<MachineType, MaterialsViewModel>? _factory;
    private static ISession? _session;

    /// <summary>
    /// Called once by the App, after its services are built.
    /// </summary>
    public static void Initialize(Func<MachineType, MaterialsViewModel> factory, ISession session)
    {
        _factory = factory;
        _session = session;
    }

    /// <summary>
    /// A new list of the module the open window runs, showing the connected machine's model when
    /// one is connected and listed. Throws before Initialize.
    /// </summary>
    public static MaterialsViewModel CreatePickerViewModel()
    {
        if (_factory is null)
            throw new InvalidOperationException("MaterialCatalog.Initialize was not called.");

        var viewModel = _factory(Globals.CurrentMachineTypeEnum);
        if (_session?.Controller is { } controller)
            viewModel.SelectModel(controller.Model);
        return viewModel;
    }
}
