/*
 * The tests run the installer against a fresh temporary target that Target builds, with the stub
 * copied in as regsvr32.exe and the DPInst executables. Each test then checks the stub.log lines
 * the stubs leave. Install runs xdotool in the background to answer the installer's dialogs. Log
 * polls for the expected number of lines.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// One class, so that tests changing the working directory and the registry run one at a time.
public class InstallerTests
{
    static readonly string Stub = Path.GetFullPath("Stub.exe");
    /// <summary>
    /// The trailing "; " lets a test append more xdotool commands after Return confirms the drivers
    /// dialog.
    /// </summary>
    const string Drivers = "xdotool search --sync --name 'Installing drivers' key Return; ";

    static string Target(bool full, bool vcKey)
    {
        var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        const string key = @"SOFTWARE\Microsoft\DevDiv\VC\Servicing";
        // The 64-bit view key exists only when vcKey is true. The tests that clear it expect an
        // 'Exporting to Origin' dialog. The false argument lets a missing key pass without an
        // error.
        if (vcKey) hklm.CreateSubKey(key).Close(); else hklm.DeleteSubKeyTree(key, false);
        // The Guid gives each test its own directory. The trailing "/" lets names be appended
        // directly.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
        Directory.CreateDirectory(dir + "PI_Drivers");
        Directory.CreateDirectory(dir + "OrgLab64");
        File.Copy(Stub, dir + "regsvr32.exe");
        if (full)
        {
            File.Copy(Stub, dir + "PI_Drivers/DPInst_x64.exe");
            File.Copy(Stub, dir + "PI_Drivers/DPInst_x86.exe");
            File.WriteAllText(dir + "OrgLab64/orglab_64.dll", "");
        }
        // Log reads the relative stub.log from this directory.
        Environment.CurrentDirectory = dir;
        return dir;
    }

    // Installs while xdotool answers the dialogs; asserts that each one was shown.
    static void Install(string dir, string xdotool)
    {
        // timeout stops xdotool after 60 seconds if a dialog never appears, so the exit-code
        // assertion fails instead of hanging.
        var answer = Process.Start("timeout", "60 bash -c \"" + xdotool + "\"");
        try { Program.Create(new[] { "targetdir=" + dir }).Install(new Hashtable()); }
        finally { answer.WaitForExit(); }
        Assert.Equal(0, answer.ExitCode);
    }

    static string[] Log(int lines)
    {
        // Waits at most 600 × 100 ms = 60 s for the file to reach the given line count. It then
        // returns whatever lines are there.
        for (int i = 0; i < 600 && (!File.Exists("stub.log") || File.ReadAllLines("stub.log").Length < lines); i++)
            Thread.Sleep(100);
        return File.ReadAllLines("stub.log");
    }

    [Fact]
    public void RunsDriversAndRegistersOrgLab()
    {
        string dir = Target(true, true);
        Install(dir, "true");
        string[] log = Log(2);
        // The 64-bit OS (as Mono reports here) takes DPInst_x64.exe, though both are shipped.
        Assert.Contains("DPInst_x64.exe " + (Environment.OSVersion.Version.Major < 6 ? "/LM" : "/F /SW"), log);
        Assert.DoesNotContain(log, l => l.StartsWith("DPInst_x86"));
        Assert.Contains(@"regsvr32.exe /s " + dir + @"\OrgLab64\orglab_64.dll", log);
    }

    [Fact]
    public void NoAtVcPromptGoesOn()
    {
        string dir = Target(true, false);
        // Tab moves focus off the default button before Return presses it.
        Install(dir, "xdotool search --sync --name 'Exporting to Origin' key Tab Return");
        Assert.Contains(@"regsvr32.exe /s " + dir + @"\OrgLab64\orglab_64.dll", Log(2));
    }

    [Fact]
    public void CancelAtVcPromptStops()
    {
        string dir = Target(false, false);
        var e = Assert.Throws<InstallException>(() =>
            Install(dir, Drivers + "xdotool search --sync --name 'Exporting to Origin' key Escape"));
        Assert.Equal("Close this window and run vcredist_x64.exe from the supplied CD first.", e.Message);
    }

    [Fact]
    public void EmptyTargetShowsBothMessages()
    {
        string dir = Target(false, true);
        // Waits until the drivers window has closed before looking for a window titled exactly
        // "OK".
        Install(dir, Drivers + "while xdotool search --name 'Installing drivers'; do sleep 0.2; done; " +
            "xdotool search --sync --name '^OK$' key Return");
        // Gives any late stub a second to write before asserting that none ran.
        Thread.Sleep(1000);
        Assert.False(File.Exists("stub.log"));
    }

    [Fact]
    public void UninstallStopsCreatingInstaller()
    {
        string dir = Target(false, true);
        File.Copy("/bin/sleep", dir + "CreatingInstaller");
        var proc = Process.Start(dir + "CreatingInstaller", "60");
        Thread.Sleep(500);
        bool responding = proc.Responding;
        Program.Create(new string[0]).Uninstall(null);
        // The process must end within two seconds exactly when it was responding before the
        // uninstall.
        Assert.Equal(responding, proc.WaitForExit(2000));
        if (!proc.HasExited) proc.Kill();
    }
}
