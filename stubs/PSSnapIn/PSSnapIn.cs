// Stand-in for PowerShell's PSSnapIn (System.Management.Automation), which PowerShellStandard.Library does not hold.
// Like the real one, installing it (installutil) registers the snap-in under PowerShell's PowerShellSnapIns key.
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;

namespace System.Management.Automation
{
    public abstract class PSSnapIn : Installer
    {
        public const string RegistryPath = @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns";

        public abstract string Name { get; }
        public abstract string Vendor { get; }
        public abstract string Description { get; }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            var assembly = GetType().Assembly;
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryPath + @"\" + Name))
            {
                key.SetValue("ApplicationBase", IO.Path.GetDirectoryName(assembly.Location));
                key.SetValue("AssemblyName", assembly.FullName);
                key.SetValue("ModuleName", assembly.Location);
                key.SetValue("PowerShellVersion", "1.0");
                key.SetValue("Vendor", Vendor);
                key.SetValue("Description", Description);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Registry.LocalMachine.DeleteSubKeyTree(RegistryPath + @"\" + Name, false);
        }
    }
}
