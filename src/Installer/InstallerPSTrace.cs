/*
 * Custom setup actions that the install framework runs for this project. Install first launches a
 * driver package installer from a folder under the target directory. It then checks the registry
 * for a C++ runtime key and, if the key is absent, asks the user whether to download the runtime,
 * skip it or cancel. Last, it registers a COM DLL silently through regsvr32. Each external program
 * is started without waiting for it to finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;

namespace InstallerPSTrace
{
    [System.ComponentModel.RunInstaller(true)]
    public partial class InstallerPSTrace : System.Configuration.Install.Installer
    {
        public InstallerPSTrace()
        {
            InitializeComponent();
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            string driverFolder = Context.Parameters["targetdir"] + "PI_Drivers";
            // Windows versions with a major number below 6 get "/LM"; all later versions get "/F
            // /SW".
            string args = Environment.OSVersion.Version.Major < 6 ? "/LM" : "/F /SW";
            // On a 64-bit OS the && short-circuits, so the x86 installer is never tried and
            // executed starts false.
            bool executed = !Environment.Is64BitOperatingSystem && RunIfExists(driverFolder + @"\DPInst_x86.exe",args);
            // The x64 installer runs only when nothing has run yet, so a 32-bit OS without the x86
            // file still tries it.
            executed = executed || RunIfExists(driverFolder + @"\DPInst_x64.exe",args);
            
            if( !executed )
                MessageBox.Show("Could not find driver installer in\r\n"+driverFolder,"Installing drivers",MessageBoxButtons.OK,MessageBoxIcon.Error);

            

            // The key is opened read-only in the registry view that matches the OS bitness; a null
            // result counts as the runtime not being installed.
            RegistryKey vc2012Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, 
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\DevDiv\VC\Servicing", false);

            if (vc2012Key == null)
            {
                string vcarch = Environment.Is64BitOperatingSystem ? "vcredist_x64.exe" : "vcredist_x86.exe";
                
                DialogResult dr = MessageBox.Show(
                    "To be able to export data to the Origin file format, please install the\r\n" +
                    "Visual C++ Redistributable for Visual Studio 2012\r\n\r\n" +
                    "- Click YES to download "+vcarch+" now.\r\n" +
                    "- Click NO to ignore this and continue setup. (Disables export to Origin)\r\n" +
                    "- Click CANCEL to cancel installation.\r\n\r\n" +
                    "Required file "+vcarch+" can also be found on the supplied CD.","Exporting to Origin",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question);

                if (dr == System.Windows.Forms.DialogResult.Yes)
                    System.Diagnostics.Process.Start("http://www.microsoft.com/en-us/download/details.aspx?id=30679");

                // Yes opens the download page and then aborts setup by throwing InstallException;
                // No falls through and setup continues.
                if (dr == System.Windows.Forms.DialogResult.Yes)
                    throw new InstallException("Close this window. Download and install "+vcarch+" and then run setup.exe again.");

                if (dr == System.Windows.Forms.DialogResult.Cancel)
                    throw new InstallException("Close this window and run "+vcarch+" from the supplied CD first.");
            }

            string orglab_dll = Context.Parameters["targetdir"] + (Environment.Is64BitOperatingSystem ? @"\OrgLab64\orglab_64.dll" : @"\OrgLab32\orglab.dll");
            // A missing DLL is reported, and Install then returns normally without registering
            // anything.
            if (!File.Exists(orglab_dll))
            {
                System.Windows.Forms.MessageBox.Show("Could not register " + orglab_dll);
                return;
            }

            // The quotes keep a path with spaces as one argument, and /s stops regsvr32 from
            // showing its own dialogs.
            orglab_dll = @"/s """+ orglab_dll+ @"""";
            RunIfExists("regsvr32.exe",orglab_dll);

        }

        /// <summary>
        /// Returns true as soon as the process has started, not when it has finished; its exit code
        /// is never read.
        /// </summary>
        private bool RunIfExists(string filepath, string args)
        {
            if (File.Exists(filepath))
            {
                Process.Start(filepath,args);
                return true;
            }
            return false;
        }

        public override void Uninstall(IDictionary savedState)
        {
            Process p = null;
            // The search uses a lower-cased name, so case does not matter, and it stops at the
            // first match.
            foreach (Process proc in Process.GetProcesses())
            {
                if (proc.ProcessName.ToLower().Contains("creatinginstaller"))
                {
                    p = proc;
                    break;
                }
            }

            // The base uninstall runs only when a matching process was found and is responding.
            if (p != null && p.Responding)
            {
                p.Kill();
                base.Uninstall(savedState);
            }
        }
    }
}
