using System.IO;
using Xunit;

public class ProgramsTests
{
    [Fact]
    public void LauncherStartsTheClientBesideIt()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.Copy(Path.Combine(Programs.Folder, "Obrevel.Launcher.exe"), Path.Combine(folder, "Obrevel.Launcher.exe"));
        // Any program that exits at once serves as the client here.
        File.Copy(Path.Combine(Programs.Folder, "Obrevel.InstallGuard.exe"), Path.Combine(folder, "Obrevel.exe"));
        Assert.Equal(0, Programs.Run(Path.Combine(folder, "Obrevel.Launcher.exe"), ""));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void InstallGuardRefusesAWrongArgumentCount()
    {
        Assert.Equal(3, Programs.Run(Path.Combine(Programs.Folder, "Obrevel.InstallGuard.exe"), "one two"));
    }

    [Fact]
    public void NetworkProbeRefusesAnOutputOutsideTheRuntimeFolder()
    {
        var outside = Path.Combine(Path.GetTempPath(), "device-probe-" + Path.GetRandomFileName() + ".json");
        Assert.Equal(2, Programs.Run(Path.Combine(Programs.Folder, "Obrevel.exe"), "--network-probe \"" + outside + "\""));
        Assert.False(File.Exists(outside));
    }
}
