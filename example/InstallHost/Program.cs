/*
 * Acts as the install host: builds an InstallerPSTrace whose context carries the command-line
 * arguments, uninstalls when "/u" is among them and installs otherwise, and turns an
 * InstallException into its message on stderr and exit code 1.
 */
using System;
using System.Collections;
using System.Configuration.Install;

// Does the host's part, as InstallUtil.exe or the setup's custom action does on Windows.
public static class Program
{
    public static InstallerPSTrace.InstallerPSTrace Create(string[] args)
    {
        var installer = new InstallerPSTrace.InstallerPSTrace();
        installer.Context = new InstallContext(null, args);
        return installer;
    }

    static int Main(string[] args)
    {
        var installer = Create(args);
        try
        {
            // Only an exact, case-sensitive "/u" uninstalls.
            if (Array.IndexOf(args, "/u") >= 0)
                installer.Uninstall(null);
            else
                installer.Install(new Hashtable());
        }
        catch (InstallException e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
        return 0;
    }
}
