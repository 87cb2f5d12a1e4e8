using System;
using System.Linq;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using log4net;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
    /// <summary>
    /// Responsible for making sure the property setting for the HTML editor has buttons 'quasaroButton' & 'quasaroEditorButton'
    /// </summary>
    public class TinyMceEditorSettingsInstaller
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TinyMceEditorSettingsInstaller));

        private const string QuasaRoDisplayKey = "(QuasaRo)";
        internal const string SeparatorName = "separator";
        
        /// <summary>
        /// Makes sure the HTML editor has both buttons. An existing "(QuasaRo)" global setting
        /// is updated in place; otherwise a copy of the default is made, given the buttons and set
        /// as the new default. Errors are logged and never thrown to the caller.
        /// </summary>
        public static void InstallIvButtonsIfMissing()
        {
            try
            {
                var settings = new PropertySettingsRepository();
                var quasaRoSetting = GetQuasaRoSetting<TinyMCESettings>(settings);

                if (quasaRoSetting != null)
                {
                    // A null result means both buttons are already present, so nothing is saved.
                    quasaRoSetting = InstallMissingQuasaRoButtons(quasaRoSetting, false);
                    if (quasaRoSetting != null)
                    {                        
                        settings.SaveGlobal(quasaRoSetting);
                    }
                    // Returns early so that a second setting is never made when one marked
                    // "(QuasaRo)" already exists.
                    return;
                }

                var defaultSetting = settings.GetDefault(typeof(TinyMCESettings));
                var copySetting = InstallMissingQuasaRoButtons(defaultSetting, true);
                if (copySetting == null)
                    return;

                settings.SaveGlobal(copySetting);
                // SaveGlobal runs first so the copy is stored under its Id before that Id is made
                // the default.
                settings.SetDefault(copySetting.Id);
            }
            catch (Exception exc)
            {
                Log.Error(exc);
            }
        }

        /// <summary>
        /// Returns the wrapper to save, or null when both buttons already exist. With createCopy
        /// the original wrapper is left unchanged and a copy is edited. Throws when the wrapper
        /// does not hold TinyMCESettings.
        /// </summary>
        internal static PropertySettingsWrapper InstallMissingQuasaRoButtons(PropertySettingsWrapper wrapper, bool createCopy)
        {
            var settings = wrapper.PropertySettings as TinyMCESettings;
            if (settings == null)
                throw new ApplicationException(string.Format("The PropertySettingsWrapper {0} has no TinyMCESettings", wrapper.Id));

            var editorPos = GetButtonPosition(settings, "quasaroButton");
            var browserPos = GetButtonPosition(settings, "quasaroEditorButton");

            //both buttons are there - noting left to be done for this setting
            if (editorPos.HasValue && browserPos.HasValue)
                return null;

            //if we have to modify the collection, optionally create a copy. We don't want to update default with quasaro buttons automatically
            if (createCopy)
            {
                var copy = wrapper.Copy();
                // The " (QuasaRo)" suffix is what GetQuasaRoSetting looks for, so later runs
                // update this copy instead of copying again.
                copy.DisplayName += " (QuasaRo)";
                wrapper = copy;
            }
            var imgVaultSettings = (TinyMCESettings)wrapper.PropertySettings;

            //if one of the buttons exist, install the missing one next to it
            if (editorPos.HasValue)
            {
                // Puts the second button directly after the first, at Pos + 1.
                InstallButton(imgVaultSettings, editorPos.Value.Row, editorPos.Value.Pos + 1, "quasaroEditorButton");
                return wrapper;
            }

            if (browserPos.HasValue)
            {                
                // Inserting at the other button's own position pushes it one place right, so
                // quasaroButton ends up just before it.
                InstallButton(imgVaultSettings, browserPos.Value.Row, browserPos.Value.Pos, "quasaroButton");
                return wrapper;                
            }

            // Only the first separator found is used, and the branch below uses it only if it is
            // in row 0.
            var separatorPos = GetButtonPosition(imgVaultSettings, SeparatorName);

            // An empty toolbar gets one row so that row 0 always exists for the inserts below.
            if (imgVaultSettings.ToolbarRows.Count == 0)
                imgVaultSettings.ToolbarRows.Add(new ToolbarRow());

            bool installSeparator;  //decides if we are going to add a separator before quasaro buttons

            int pos;    //position to start installing
            if (separatorPos.HasValue && separatorPos.Value.Row == 0)
            {
                //if separator is found start installing there
                if (separatorPos.Value.Pos == 0)
                {
                    //dont add a separator if it's pos 0
                    installSeparator = false;
                    pos = 0;
                }
                else
                {
                    //install new buttons after separator
                    installSeparator = true;
                    // Inserting at the separator's index puts a new separator and the buttons in
                    // front of the old one. For a separator at index 3, the new separator goes to
                    // 3 and the buttons to 4 and 5.
                    pos = separatorPos.Value.Pos;
                }
            }
            else if (imgVaultSettings.ToolbarRows[0].Buttons.Count > 0)
            {                
                //if a separator does not exist, but there are buttons in the toolbar, add the buttons last there and add a separator first.
                installSeparator = true;
                pos = imgVaultSettings.ToolbarRows[0].Buttons.Count;

            }
            else
            {
                installSeparator = false;
                pos = imgVaultSettings.ToolbarRows[0].Buttons.Count;
            }

            if (installSeparator)
                InstallButton(imgVaultSettings, 0, pos++,SeparatorName);

            InstallButton(imgVaultSettings, 0, pos++, "quasaroButton");
            InstallButton(imgVaultSettings, 0, pos, "quasaroEditorButton");

            return wrapper;
        }

        /// <summary>
        /// Inserts a button into the settings object
        /// </summary>
        private static void InstallButton(TinyMCESettings settings, int rowIndex, int pos, string button)
        {
            var row = settings.ToolbarRows[rowIndex];
            row.Buttons.Insert(pos, button);
        }

        /// <summary>
        /// Returns the row and position for a specific button. 
        /// </summary>
        /// <param name="settings">Setting to search in</param>
        /// <param name="name">Button name</param>
        private static ButtonPos? GetButtonPosition(TinyMCESettings settings, string name)
        {
            // Scans rows in order, then buttons in each row, and returns the first match. Null
            // means the name is not found anywhere.
            for (int row = 0; row < settings.ToolbarRows.Count; row++)
            {
                for (var i = 0; i < settings.ToolbarRows[row].Buttons.Count; i++)
                {
                    if (settings.ToolbarRows[row].Buttons[i] == name)
                    {
                        return new ButtonPos(row, i);
                    }
                }
            }

            return null;
        }

        private static PropertySettingsWrapper GetQuasaRoSetting<T>(IPropertySettingsRepository repos)
        {
            // Matching is by substring of the display name, so the first global setting whose name
            // contains "(QuasaRo)" is taken, whatever other text it has.
            return repos.GetGlobals(typeof(T))
                .FirstOrDefault(settingsWrapper => settingsWrapper.DisplayName.Contains(QuasaRoDisplayKey));
        }

        /// <summary>
        /// Simply stores row and position of a button.
        /// Used as a search result as well for installing buttons.
        /// </summary>
        private struct ButtonPos
        {

            public readonly int Row;
            public readonly int Pos;

            public ButtonPos(int row, int pos)
            {
                Row = row;
                Pos = pos;
            }
        }
    }
}
