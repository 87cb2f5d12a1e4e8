using System;
using System.Linq;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using log4net;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
    /// <summary>
    /// Makes sure a global TinyMCE setting carries both QuasaRo toolbar buttons. A setting
    /// counts as the QuasaRo one when its display name contains "(QuasaRo)".
    /// </summary>
    public class TinyMceEditorSettingsInstaller
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TinyMceEditorSettingsInstaller));
        /// <summary>
        /// Matched by substring, case-sensitive. The copied default gets " (QuasaRo)" appended,
        /// so later runs find that copy instead of copying again.
        /// </summary>
        private const string QuasaRoDisplayKey = "(QuasaRo)";
        internal const string SeparatorName = "separator";

        public static void InstallIvButtonsIfMissing()
        {
            try
            {
                var propertySettingsRepository = new PropertySettingsRepository();
                // Only the first global whose name matches is updated.
                var quasaRoSetting = GetQuasaRoSetting<TinyMCESettings>(propertySettingsRepository);
                if(quasaRoSetting!=null)
                {
                    var updatedSettings = InstallMissingQuasaRoButtons(quasaRoSetting, false);

                    if (updatedSettings == null)
                    {
                        return;
                    }
                    propertySettingsRepository.SaveGlobal(updatedSettings);
                }
                else
                {
                    // Use the default
                    var defaultSettings = propertySettingsRepository.GetDefault(typeof (TinyMCESettings));

                    // With no QuasaRo global, the current default is copied rather than changed
                    // in place. The copy is saved and then becomes the default.
                    var updatedSettings = InstallMissingQuasaRoButtons(defaultSettings, true);

                    if (updatedSettings == null)
                    {
                        return;
                    }
                    // First save the new global
                     propertySettingsRepository.SaveGlobal(updatedSettings);

                    // and then set it as the new default
                    propertySettingsRepository.SetDefault(updatedSettings.Id);
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and swallowed, so the InitComplete handler never throws.
                Log.Error(ex);
            }
        }

        // Returns the wrapper if it was modified, null otherwise
        internal static PropertySettingsWrapper InstallMissingQuasaRoButtons(PropertySettingsWrapper wrapper, bool createCopy)
        {
            var textSettings = wrapper.PropertySettings as TinyMCESettings;

            if(textSettings == null)
            {
                throw new ApplicationException(string.Format("The PropertySettingsWrapper {0} has no TinyMCESettings",wrapper.Id));
            }

            var quasaRoButtonPos = GetButtonPosition(textSettings, "quasaroButton");
            var quasaRoEditorButtonPos = GetButtonPosition(textSettings, "quasaroEditorButton");

            // Both buttons are already present. Null tells the caller there is nothing to save.
            if(quasaRoButtonPos.HasValue && quasaRoEditorButtonPos.HasValue)
            {
                return null;
            }

            if(createCopy)
            {
                var copy = wrapper.Copy();
                copy.DisplayName += " (QuasaRo)";
                wrapper = copy;
            }

            var tinyMceSettings = (TinyMCESettings) wrapper.PropertySettings;

            if(quasaRoButtonPos.HasValue)
            {
                // Only the basic button exists, so the editor button goes directly after it.
                InstallButton(tinyMceSettings, quasaRoButtonPos.Value.Row, quasaRoButtonPos.Value.Pos + 1, "quasaroEditorButton");
            }
            else if(quasaRoEditorButtonPos.HasValue)
            {
                // Only the editor button exists. Inserting at its index shifts it one place right,
                // leaving the pair as quasaroButton, quasaroEditorButton.
                InstallButton(tinyMceSettings, quasaRoEditorButtonPos.Value.Row, quasaRoEditorButtonPos.Value.Pos, "quasaroButton");
            }
            else
            {
                // Neither button exists, so both go into row 0. The first separator found counts
                // only if it is in row 0; a separator first found in a later row is ignored.
                var separatorPos = GetButtonPosition(tinyMceSettings, SeparatorName);

                if(tinyMceSettings.ToolbarRows.Count == 0)
                {
                    tinyMceSettings.ToolbarRows.Add(new ToolbarRow());
                }

                bool insertSeparator;
                int pos;
                // Example: row 0 = [bold, italic, separator, link]. A new separator goes at 2,
                // then the buttons at 3 and 4, giving [bold, italic, separator, quasaroButton,
                // quasaroEditorButton, separator, link]. A separator at 0 puts the buttons
                // first with no extra separator.
                if(separatorPos.HasValue && separatorPos.Value.Row == 0)
                {
                    if (separatorPos.Value.Pos == 0)
                    {
                        insertSeparator = false;
                        pos = 0;
                    }
                    else
                    {
                        insertSeparator = true;
                        pos = separatorPos.Value.Pos;
                    }
                }
                else if (tinyMceSettings.ToolbarRows[0].Buttons.Count > 0)
                {
                    // With no row-0 separator the buttons are appended after a new separator; an
                    // empty row gets no separator.
                    insertSeparator = true;
                    pos = tinyMceSettings.ToolbarRows[0].Buttons.Count;
                }
                else
                {
                    insertSeparator = false;
                    pos = tinyMceSettings.ToolbarRows[0].Buttons.Count;
                }
                if(insertSeparator)
                {
                    InstallButton(tinyMceSettings, 0, pos++, SeparatorName);
                }
                
                InstallButton(tinyMceSettings, 0, pos++, "quasaroButton");
                InstallButton(tinyMceSettings, 0, pos, "quasaroEditorButton");            
            }

            return wrapper;
        }

        private static void InstallButton(TinyMCESettings settings, int rowIndex, int pos, string button)
        {
            // rowIndex must name an existing row. pos may equal the row's count, which appends.
            var row = settings.ToolbarRows[rowIndex];
            row.Buttons.Insert(pos, button);
        }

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

        /// <summary>
        /// Returns the first match, scanning rows and then positions, or null when absent. Names
        /// are compared with ordinal, case-sensitive equality.
        /// </summary>
        private static ButtonPos? GetButtonPosition(TinyMCESettings settings, string name)
        {
            for (int row = 0; row < settings.ToolbarRows.Count; row++)
            {
                for (int pos = 0; pos < settings.ToolbarRows[row].Buttons.Count; pos++)
                {
                    if (settings.ToolbarRows[row].Buttons[pos] == name)
                    {
                        return new ButtonPos(row, pos);
                    }
                }
            }
            return null;
        }


        private static PropertySettingsWrapper GetQuasaRoSetting<T>(IPropertySettingsRepository propertySettings)
        {
            return propertySettings.GetGlobals(typeof(T)).FirstOrDefault(settingsWrapper => settingsWrapper.DisplayName.Contains(QuasaRoDisplayKey));
        }
    }
}
