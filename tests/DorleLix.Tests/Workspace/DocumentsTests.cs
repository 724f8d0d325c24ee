using DorleLix.Modules.Shared.Features.Svg;
using Xunit;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Tests.Workspace;

/// <summary>The documents list behind the workspace page's New, Open, Save, Rename, Delete and
/// Clean list buttons (UserSvgFiles and SvgModuleFacade, as SvgViewModel calls them).</summary>
[Collection("Globals")]
public class DocumentsTests
{
    [Fact]
    public async Task Documents_are_created_opened_saved_renamed_deleted_and_cleared()
    {
        var files = UserSvgFiles.Instance;
        var blank = files.LoadSvgFile(BlankSvgDocumentFactory.CreateFile(MachineType.Cartesian), MachineType.Cartesian);
        string path = Path.Combine(Directory.CreateTempSubdirectory("docs").FullName, "Peça 1.svg");
        File.WriteAllText(path, """
            <svg xmlns="http://www.w3.org/2000/svg" width="100mm" height="100mm" viewBox="0 0 100 100">
              <rect id="quadrado" x="10" y="10" width="10" height="10" style="fill:none;stroke:#000000"/>
            </svg>
            """);
        var opened = await files.LoadSvgFileAsync(path, MachineType.Cartesian);

        Assert.Contains(blank, files.ListaSvgsUsuario);
        Assert.Contains(opened, files.ListaSvgsUsuario);
        Assert.NotEqual(blank.Id, opened.Id);
        Assert.NotEqual(blank.BaseTempDirectory, opened.BaseTempDirectory);
        Assert.Equal("Peca_1", opened.Name);

        // Save and rename (SaveChanges, RenameSvg): the saved folder reopens under the new name.
        Assert.True(opened.Formatter.SaveFile());
        Assert.Contains("quadrado", opened.Formatter.GetXml());
        opened.SetDisplayName("Tampa");
        opened.Save();
        Assert.Equal("Tampa", UserSvgFiles.ReopenTempFolder(opened.BaseTempDirectory, MachineType.Cartesian).Name);

        // Delete removes the document and its folder; Clean list removes the rest.
        await files.UnloadSvgFile(opened.Id);
        Assert.DoesNotContain(opened, files.ListaSvgsUsuario);
        Assert.False(Directory.Exists(opened.BaseTempDirectory));

        Assert.Contains(blank, await files.UnloadAllSvgFiles());
        Assert.Empty(files.ListaSvgsUsuario);
        Assert.False(Directory.Exists(blank.BaseTempDirectory));
    }
}
