/*
 * Base type for the installation wizards. It holds the chosen action, the dictionary used for XML
 * merge text and the root installation path, and makes each derived wizard supply the SDK user
 * credentials.
 */
using System.Collections.Generic;
using EPiServer.Install.UI;
using QuasaRo.Installation.Common.Interface;

namespace QuasaRo.Installation.Common
{
    public abstract class IvWizardBase : WizardBase, ICommonWizard
    {
        public ActionType WizardAction { get; set; }
        public Dictionary<string, string> XmlMergeDictionary { get; set; }
        public string RootInstallationPath { get; set; }

        public abstract string SdkUser { get; }
        public abstract string SdkUserPassword { get; }
    }
}
