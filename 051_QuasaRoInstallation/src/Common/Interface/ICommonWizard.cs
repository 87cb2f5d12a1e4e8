/*
 * Declares what every installation wizard exposes: the action to perform, SDK credentials, a
 * settable root installation path, a string dictionary used for XML merges, and a Show call that
 * returns a boolean.
 */
using System.Collections.Generic;
using System.Management.Automation.Runspaces;

namespace QuasaRo.Installation.Common.Interface
{
    public interface ICommonWizard
    {
        /// <summary>
        /// What action should this wizard perform?
        /// </summary>
        ActionType WizardAction { get; }

        string SdkUser { get; }
        string SdkUserPassword { get; }
        string RootInstallationPath { get; set; }

        Dictionary<string, string> XmlMergeDictionary { get; }

        bool Show();
    }
}
