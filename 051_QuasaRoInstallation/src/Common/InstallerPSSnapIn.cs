using System.ComponentModel;
using System.Management.Automation;

namespace QuasaRo.Installation.Common
{
    [RunInstaller(true)]
    public class InstallerPSSnapIn : PSSnapIn
    {
        /// <summary>
        /// The name carries the assembly version, so each build registers as its own snap-in, e.g.
        /// "QuasaRo.Installation.1.2.0.0".
        /// </summary>
        public override string Name
        {
            get { return "QuasaRo.Installation." + GetType().Assembly.GetName().Version; }
        }

        public override string Vendor
        {
            get { return "Valnomex AB"; }
        }

        public override string Description
        {
            get
            {
                return "PowerShell snap-in for installing/unistalling QuasaRo common components";
            }
        }
    }
}
