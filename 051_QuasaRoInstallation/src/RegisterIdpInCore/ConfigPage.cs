/*
 * Provides a wizard page that takes the Idp base URL and lets the user pick a core instance
 * folder. Instance folders are the subfolders of the formatted default instance path that contain
 * bin/QuasaRo.Core.Host.exe.config. The combo holds DirectoryInfo objects shown by their Name. The
 * list is filled at most once, guarded by _coreInstancesPopulated. This happens on Load or
 * earlier, when InstanceFolderPath is set before the page loads. The folder path and name exposed
 * to the wizard both come from the selected item. Validation on this step requires an absolute URI
 * and a selected instance.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EPiServer.Install.UI;
using QuasaRo.Installation.Common;

namespace QuasaRo.Installation.RegisterIdpInCore
{
    public partial class ConfigPage : UserControl
    {
        readonly InputValidator _validator;
        /// <summary>
        /// Set only after PopulateCoreInstances returns, so if the scan throws, the flag stays
        /// false and the next call tries again.
        /// </summary>
        bool _coreInstancesPopulated;

        public ConfigPage(WizardBase wizard)
        {
            InitializeComponent();

            wizard.ValidatingStep += WizardValidatingStep;
            _validator = new InputValidator(errorProvider1);
        }

        public Uri IdpBaseUri
        {
            get { return UriUtil.ParseUri(tbIdpBaseUrl.Text); }
            set { tbIdpBaseUrl.Text = value.ToString(); }
        }

        public string InstanceFolderPath
        {
            get
            {
                // Returns null when nothing is selected, for example when no instance folder
                // qualified.
                var instance = cbCoreInstances.SelectedItem as DirectoryInfo;
                if (instance != null)
                    return instance.FullName;

                return null;
            }
            set
            {
                // A path that does not exist is ignored and the current selection is kept.
                var instanceFolder = new DirectoryInfo(value);
                if (!instanceFolder.Exists)
                    return;

                // Filling the list first lets a value set before Load still find a match.
                EnsureCoreInstancesPopulated();

                foreach (DirectoryInfo item in cbCoreInstances.Items)
                {
                    // The match ignores case, so "C:\Data\core1" matches "c:\data\Core1". The
                    // first match wins; with no match the selection stays on the item chosen
                    // during population.
                    if (String.Equals(instanceFolder.FullName, item.FullName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        cbCoreInstances.SelectedItem = item;
                        break;
                    }
                }
            }
        }

        public string InstanceName
        {
            get
            {
                var instance = cbCoreInstances.SelectedItem as DirectoryInfo;
                // Name is the last path segment, so "C:\Data\core1" gives "core1".
                if (instance != null)
                    return instance.Name;

                return null;
            }
        }

        void EnsureCoreInstancesPopulated()
        {
            if (_coreInstancesPopulated)
                return;

            PopulateCoreInstances();

            _coreInstancesPopulated = true;
        }

        void PopulateCoreInstances()
        {
            // Clearing first keeps a repeated call from adding duplicate items.
            cbCoreInstances.Items.Clear();
            // Shows folder names in the combo instead of DirectoryInfo's default text.
            cbCoreInstances.DisplayMember = "Name";

            string installationPath = String.Format(Resources.QuasaRoDefaultInstanceFolder, "");
			// Only immediate subfolders are scanned. Directory.GetDirectories throws if the folder
			// does not exist.
			var quasaRoInstances = Directory.GetDirectories(installationPath);
            DirectoryInfo quasaRoInstanceFolder;
            foreach (var instance in quasaRoInstances)
            {
                // Only subfolders holding bin/QuasaRo.Core.Host.exe.config count as core
                // instances.
                if (File.Exists(Path.Combine(instance, "bin/QuasaRo.Core.Host.exe.config")))
                {
                    quasaRoInstanceFolder = new DirectoryInfo(instance);
                    cbCoreInstances.Items.Add(quasaRoInstanceFolder);
                }
            }

            if (cbCoreInstances.Items.Count > 0)
            {
                // Defaults to the first instance found, which InstanceFolderPath may later
                // override.
                cbCoreInstances.SelectedIndex = 0;
            }
        }

        void WizardValidatingStep(object sender, StepValidationEventArgs e)
        {
            //Only validate our page
            if (this != e.CurrentPage)
                return;

            errorProvider1.Clear();
            int errors = 0;

            errors += _validator.ValidateNotEmpty(tbIdpBaseUrl);
            var uri = UriUtil.ParseUri(tbIdpBaseUrl.Text);
            if (uri == null)
            {
                errorProvider1.SetError(tbIdpBaseUrl, Resources.SuppliedStringNotUri);
                errors++;
            }
            else if (!uri.IsAbsoluteUri)
            {
                errorProvider1.SetError(tbIdpBaseUrl, Resources.SuppliedStringMustBeAbsolute);
                errors++;
            }

            // The selection is empty only when no subfolder held the host config file.
            if (cbCoreInstances.SelectedItem == null)
            {
                errorProvider1.SetError(cbCoreInstances, Resources.ValueRequired);
                errors++;
            }

            e.Error = errors > 0;
        }

        void ConfigPageLoad(object sender, EventArgs e)
        {
            // If InstanceFolderPath already filled the list, this returns at once and keeps that
            // selection.
            EnsureCoreInstancesPopulated();
        }
    }
}
