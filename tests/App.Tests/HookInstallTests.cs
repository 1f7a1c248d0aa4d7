/*
 * Checks the hook installer on a temporary saved-games folder and checks that the folder prompt
 * starts from the right candidate.
 */
using App.HookInstaller;
using Xunit;

namespace App.Tests;

public class HookInstallTests
{
    [Fact]
    public void InstallPutsBothScriptsAndOneLoaderLine()
    {
        var folder = TestEnvironment.NewFolder();
        var exportLua = Path.Combine(folder, "Scripts", "Export.lua");
        Directory.CreateDirectory(Path.GetDirectoryName(exportLua)!);
        File.WriteAllText(exportLua, "dofile('Other.lua')\n");

        HookInstaller2.InstallHookFiles(folder);
        // Installing twice must leave no duplicates.
        HookInstaller2.InstallHookFiles(folder);

        Assert.True(File.Exists(Path.Combine(folder, "Scripts", "Hooks", HookInstaller2.HookScriptName)));
        Assert.True(File.Exists(Path.Combine(folder, "Scripts", HookInstaller2.ExportScriptName)));
        var lines = File.ReadAllLines(exportLua);
        // Exactly one loader line is in Export.lua, and the existing dofile line is kept.
        Assert.Single(lines, l => l == HookInstaller2.ExportLoaderLine);
        Assert.Contains("dofile('Other.lua')", lines);
        // After both installs the folder reports as current.
        Assert.Equal(HookFolderStatus.Current, HookInstaller2.GetInstallStatus(folder));
    }

    // The folder prompt, which the program never opens: one candidate fills the box, several preselect the first.
    [Fact]
    public void HookInstallDialogOffersTheCandidates()
    {
        using var one = new DcsWebDatalink.HookInstallDialog(new List<string> { "/sg/DCS" });
        using var several = new DcsWebDatalink.HookInstallDialog(new List<string> { "/sg/DCS.openbeta", "/sg/DCS" });
        // With one candidate that folder is selected; with several, the first in the list is.
        Assert.Equal(("/sg/DCS", "/sg/DCS.openbeta"), (one.SelectedFolder, several.SelectedFolder));
    }
}
