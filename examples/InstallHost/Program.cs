// Example host of the QuasaRo installer (051). EPiServer Deployment Center, which loads the installer's PowerShell
// snap-in and runs its scripts, can't be had here; this program does that host's part: it creates each cmdlet with
// its parameters and runs it, then shows a wizard page (under Xvfb).
// Usage: InstallHost.exe <sql server,port> <core files folder> <sql scripts folder> <run folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Windows.Forms;
using EPiServer.Install.Common.Cmdlets;
using QuasaRo.Installation.Common;

namespace InstallHost
{
    internal static class Program
    {
        const string Instance = "Demo";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: InstallHost.exe <sql server,port> <core files folder> <sql scripts folder> <run folder>");
                return 2;
            }
            string sqlServer = args[0], coreFiles = Path.GetFullPath(args[1]), scripts = Path.GetFullPath(args[2]), runFolder = Path.GetFullPath(args[3]);
            Directory.CreateDirectory(runFolder);
            // the wizards look for core instances below .\Cores of the working folder
            Environment.CurrentDirectory = runFolder;
            var instanceFolder = Path.Combine(runFolder, "Cores", Instance);
            var bin = Path.Combine(instanceFolder, "bin");
            var config = Path.Combine(bin, "QuasaRo.Core.Host.exe.config");
            var connectionString = "Data Source=" + sqlServer + ";Initial Catalog=QuasaRo;User ID=sa;Password=sa;Encrypt=false";

            var snapIn = new InstallerPSSnapIn();
            Console.WriteLine("Snap-in " + snapIn.Name + " (" + snapIn.Vendor + ")");

            // Remove-IvDirectory: the instance folder of an earlier run
            var earlier = Directory.Exists(instanceFolder);
            Run(new RemoveIvDirectoryCmdlet { DirectoryPath = instanceFolder });
            Console.WriteLine("  " + (earlier ? "removed " : "nothing at ") + instanceFolder);

            // Execute-Program: install the core files into the instance folder
            Directory.CreateDirectory(instanceFolder);
            Run(new ExecuteProgramCmdlet { Executeable = "cp", Arguments = "-r \"" + coreFiles + "\" \"" + bin + "\"" });
            Console.WriteLine("  core files: " + Directory.GetFiles(bin).Length + " files in " + bin);

            // Get-PopulatedText, then Merge-EPiXmlFile: the connection string and settings into the core's config
            var populate = new GetPopulatedTextCmdlet
            {
                Text = "<configuration><connectionStrings><add name=\"QuasaRo.Core.DataAccess.IVContext\" connectionString=\"${xmlEncode(ConnectionString)}\" /></connectionStrings>"
                       + "<quasaro.core><appSettings><add key=\"ServiceBaseUrl\" value=\"${ServiceUrl}\" /><add key=\"UploadFolder\" value=\"${xmlEncode(UploadFolder)}\" /></appSettings></quasaro.core></configuration>",
                Dictionary = new Dictionary<string, string>
                {
                    { "ConnectionString", connectionString },
                    { "ServiceUrl", "https://127.0.0.1:23100/" },
                    { "UploadFolder", Path.Combine(instanceFolder, "Upload") }
                }
            };
            Run(populate);
            Run(new MergeEPiXmlFileCmdlet { SourceXml = Output(populate), DestinationFilePath = config });
            var helper = new InstallationHelper();
            Console.WriteLine("  config: " + helper.GetConfiguredConnectionStringForCore(bin) + ", upload folder " + helper.GetUploadFolderForCore(bin));

            // Execute-EPiSqlSvrMergeScript: the database schema
            Run(new ExecuteEPiSqlMergeScriptCmdlet { SqlServerName = sqlServer, DatabaseName = "QuasaRo", LoginName = "sa", LoginPassword = "sa", ScriptPath = scripts, BackupDatabase = false });

            // Add-IvClientIdentity: the SDK's api key, which the CMS add-on and the UI sign in with
            Run(new AddClientIdentityCmdlet { SqlServerName = sqlServer, DatabaseName = "QuasaRo", LoginName = "sa", LoginPassword = "sa", Username = "iv4sdk", Password = "iv4sdk-secret", AllowImpersonate = true });
            Console.WriteLine("  client identities (read through the written config): " + string.Join(", ", helper.GetRegisteredClientIdentities(bin)));

            // Set-IvIdentityGlobalRole: the administrator's global role
            // The installer writes GlobalRoleIdentities([Identity], GlobalRoleId), a core older than this schema, which keys
            // the table by ClaimType/ClaimValue: the step fails and is rolled back (see README).
            try
            {
                Run(new SetIvIdentityGlobalRoleCmdlet { SqlServerName = sqlServer, DatabaseName = "QuasaRo", LoginName = "sa", LoginPassword = "sa", Identity = "admin", GlobalRole = 1 });
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                Console.WriteLine("  failed on the current schema: " + ex.Message.Split('\n')[0]);
            }

            ShowWizardPage();
            return 0;
        }

        /// <summary>
        /// Runs one cmdlet as the PowerShell host does for a pipeline record (ProcessRecord); the installation
        /// manager's progress is what the host shows as the verbose stream.
        /// </summary>
        static void Run(PSCmdlet cmdlet)
        {
            // the name as the snap-in registers it: [Cmdlet(verb, noun)] (the reference assembly's attribute keeps no values)
            var name = cmdlet.GetType().GetCustomAttributesData().Single(a => a.AttributeType == typeof(CmdletAttribute)).ConstructorArguments;
            Console.WriteLine(name[0].Value + "-" + name[1].Value);
            var installation = cmdlet as InstallationCmdlet;
            if (installation != null)
                installation.InstallationManager.Progress += (type, message) => Console.WriteLine("  " + type + ": " + message.Split('\n')[0]);
            try
            {
                cmdlet.GetType().GetMethod("ProcessRecord", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// What Get-PopulatedText writes to the pipeline. PowerShellStandard.Library's System.Management.Automation is a
        /// reference assembly: its Cmdlet.WriteObject does nothing at run time, so the host reads the text the cmdlet writes.
        /// </summary>
        static string Output(GetPopulatedTextCmdlet cmdlet)
        {
            return (string)typeof(GetPopulatedTextCmdlet).GetMethod("PopulateText", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cmdlet, null);
        }

        /// <summary>
        /// Shows the "Register Idp in Core" wizard, whose page lists the installed core instances; Next with the empty
        /// IdP address is refused, then the address is filled in and the wizard finishes.
        /// </summary>
        static void ShowWizardPage()
        {
            var wizard = new QuasaRo.Installation.RegisterIdpInCore.Wizard();
            var page = wizard.ConfigPage;
            var errors = (ErrorProvider)page.GetType().GetField("errorProvider1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
            var idpUrl = (TextBox)page.GetType().GetField("tbIdpBaseUrl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(page);
            var timer = new Timer { Interval = 500 };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                Console.WriteLine("Wizard \"" + wizard.Title + "\": core instance " + page.InstanceName + " (" + page.InstanceFolderPath + ")");
                Console.WriteLine("  Next with an empty IdP address: " + (wizard.Next() ? "accepted" : "refused, \"" + errors.GetError(idpUrl) + "\""));
                Application.DoEvents();
                // the window's client area (without a window manager there is no frame around it)
                var area = wizard.RectangleToScreen(wizard.ClientRectangle);
                using (var picture = new System.Drawing.Bitmap(area.Width, area.Height))
                {
                    using (var graphics = System.Drawing.Graphics.FromImage(picture))
                        graphics.CopyFromScreen(area.Location, System.Drawing.Point.Empty, area.Size);
                    picture.Save("wizard-page.png", System.Drawing.Imaging.ImageFormat.Png);
                }
                page.IdpBaseUri = new Uri("https://127.0.0.1/IdentityProvider/");
                Console.WriteLine("  Next with " + page.IdpBaseUri + ": " + (wizard.Next() ? "accepted" : "refused, \"" + errors.GetError(idpUrl) + "\""));
            };
            wizard.Shown += (s, e) => timer.Start();
            Console.WriteLine("  wizard finished: " + wizard.Show() + " (the page with its refusal: wizard-page.png)");
        }
    }
}
