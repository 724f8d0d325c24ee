/*
 * Keeps one shared, lazily created, observable AvaloniaList of the user's loaded G-code files as
 * SvgModuleFacade objects. Files come in from a per-machine-type temp folder or from a given path,
 * are saved back through each facade, and are unloaded by removing them and deleting their temp
 * folder. New entries take the lowest free non-negative id.
 */
using DorleLix.Modules.Shared.Features.Svg;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;
using static DorleLix.Modules.Shared.Utils.Common;
using Avalonia.Collections;

namespace DorleLix.Modules.Shared.Features.Gcode;

public class UserGcodeFiles
{
    private static UserGcodeFiles? _instance;
    public AvaloniaList<SvgModuleFacade> ListaGcodesUsuario { get; private set; }
    public static UserGcodeFiles Instance => _instance ??= new();

    private UserGcodeFiles()
    {
        ListaGcodesUsuario = new();
    }

    public void LoadTempFiles(MachineType machineType)
    {
        var path = CaminhosDiretorios.GcodeTempPorModo(machineType);

        if (Directory.Exists(path))
        {
            var dirs = Directory.GetDirectories(path);
            foreach (var dir in dirs)
            {
                // Folders whose names parse as negative integers are skipped, while non-numeric
                // names are still loaded. Entries are appended without clearing the list first.
                if (
                    !int.TryParse(Path.GetFileName(dir), out var id) || id >= 0
                )
                {
                    var userFile = SvgModuleFacade.Load(dir);
                    if (userFile is not null)
                        ListaGcodesUsuario.Add(userFile);
                }
            }
        }
    }

    public void SaveTempFiles()
    {
        foreach (var gcodeFacade in ListaGcodesUsuario)
        {
            // The formatter's file is saved before the facade itself.
            gcodeFacade.Formatter.SaveFile();
            gcodeFacade.Save();
        }
    }

    public SvgModuleFacade LoadGcodeFile(
        string gcodePath,
        MachineType machineType,
        string? displayName = null
    )
    {
        var gcodeFacade = new SvgModuleFacade(NextId(), gcodePath, true, machineType);
        if (!string.IsNullOrWhiteSpace(displayName))
        {
            gcodeFacade.SetDisplayName(displayName);
            gcodeFacade.Save();
        }
        ListaGcodesUsuario.Add(gcodeFacade);
        return gcodeFacade;
    }

    public void UnloadGcodeFile(SvgModuleFacade gcodeFacade)
    {
        if (gcodeFacade is null)
            return;
        ListaGcodesUsuario.Remove(gcodeFacade);
        // The facade is removed from the list even when its temp folder no longer exists.
        if (Directory.Exists(gcodeFacade.BaseTempDirectory))
            SvgModuleFacade.ClearDirectory(gcodeFacade.BaseTempDirectory, true);
    }

    public void ClearAll()
    {
        // Works on a copy because UnloadGcodeFile removes from the list being walked.
        ListaGcodesUsuario.ToList().ForEach(UnloadGcodeFile);
    }

    /// <summary>
    /// Returns the smallest non-negative id not in use, ignoring negative ids. For example, {0,1,3}
    /// gives 2, {2,3} gives 0, {0,1,2} gives 3, and an empty list gives 0.
    /// </summary>
    private int NextId()
    {
        var usedIds = ListaGcodesUsuario
            .Select(m => m.Id)
            .Where(id => id >= 0)
            .OrderBy(id => id)
            .ToList();

        if (usedIds.Count == 0 || usedIds[0] > 0)
            return 0;

        for (int i = 0; i < usedIds.Count - 1; i++)
        {
            if (usedIds[i + 1] - usedIds[i] > 1)
                return usedIds[i] + 1;
        }

        return usedIds.Last() + 1;
    }
}
