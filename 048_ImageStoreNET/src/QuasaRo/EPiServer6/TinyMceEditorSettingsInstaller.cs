/*
 * Adds two editor buttons to the site's TinyMCE settings without changing the existing default. It
 * stops early if any global TinyMCE setting is already marked "(QuasaRo)" or if the default
 * already holds either button. Otherwise it copies the default, inserts the buttons into the first
 * toolbar row, saves the copy as a global setting and makes it the default. Any exception,
 * including those thrown for missing TinyMCESettings, is logged and not rethrown.
 */
using System;
using System.Linq;
using EPiServer.Configuration;
using EPiServer.Core.PropertySettings;
using EPiServer.Editor.TinyMCE;
using log4net;

namespace QuasaRo.EPiServer6
{
    /// <summary>
    /// Adds the QuasaRo image and link buttons to the default TinyMCE editor settings once, by
    /// saving a marked copy and making it the default.
    /// </summary>
    public static class TinyMceEditorSettingsInstaller
    {
        /// <summary>
        /// Matched as a substring of DisplayName by QuasaRoSettingExists.
        /// </summary>
        private const string QuasaRoDisplayKey = "(QuasaRo)";
        private const string SeparatorName = "separator";
        private static readonly ILog Log = LogManager.GetLogger(typeof(TinyMceEditorSettingsInstaller));
      
        public static void InstallIVButtonsIfMissing()
        {
            try
            {
                var repository = new PropertySettingsRepository();
                // An existing marked setting stops installation even if it is no longer the
                // default.
                if (QuasaRoSettingExists<TinyMCESettings>(repository))
                    return;

                var defaultSetting = repository.GetDefault(typeof(TinyMCESettings));
                if (SettingContainQuasaRoButtons(defaultSetting))
                    return;

                var wrapper = CreateCopyAndInsertQuasaRoButtons(defaultSetting);
                // The copy is saved globally before its Id is made the default.
                repository.SaveGlobal(wrapper);
                repository.SetDefault(wrapper.Id);
            }
            catch (Exception error)
            {
                Log.Error(error);
            }
        }

        private static bool SettingContainQuasaRoButtons(PropertySettingsWrapper wrapper)
        {
            var settings = wrapper.PropertySettings as TinyMCESettings;
            if (settings == null)
                throw new ApplicationException(
                    string.Format("The PropertySettingsWrapper {0} has no TinyMCESettings", wrapper.Id));

            // Finding either button counts as installed; missing or empty toolbar rows count as
            // not installed.
            if (settings.ToolbarRows != null && settings.ToolbarRows.Count > 0)
            {
                foreach (var row in settings.ToolbarRows)
                {
                    foreach (var button in row.Buttons)
                    {
                        if (button == "quasaro")
                            return true;
                        if (button == "linktool")
                            return true;
                    }
                }
            }

            return false;
        }

        private static PropertySettingsWrapper CreateCopyAndInsertQuasaRoButtons(PropertySettingsWrapper wrapper)
        {
            var msv = wrapper.Copy();
            // Appending the marker is what lets QuasaRoSettingExists detect this copy on later
            // runs.
            msv.DisplayName += " (QuasaRo)";
            var settings = msv.PropertySettings as TinyMCESettings;
            if (settings == null)
                throw new ApplicationException(
                    string.Format("The copy of the PropertySettingsWrapper {0} didn't create any TinyMCESettings",
                        wrapper.Id));

            // An empty row gives the insert a target; pos is then 0, so no separator is added.
            if (settings.ToolbarRows.Count == 0)
                settings.ToolbarRows.Add(new ToolbarRow());

            var firstToolbarRow = settings.ToolbarRows[0];
            var pos = -1;
            for (var i = 0; i < firstToolbarRow.Buttons.Count; i++)
            {
                if (firstToolbarRow.Buttons[i] == SeparatorName)
                {
                    pos = i;
                    break;
                }
            }

            // Without a separator the buttons go at the end. For example, [bold, italic] becomes
            // [bold, italic, separator, quasaro, linktool].
            if (pos == -1)
                pos = firstToolbarRow.Buttons.Count;

            // A separator is put before the buttons unless they start the row; with buttons [bold,
            // separator, italic] the row becomes [bold, separator, quasaro, linktool,
            // separator, italic].
            if (pos > 0)
                firstToolbarRow.Buttons.Insert(pos++, SeparatorName);

            firstToolbarRow.Buttons.Insert(pos++, "quasaro");
            firstToolbarRow.Buttons.Insert(pos, "linktool");

            return msv;
        }

        private static bool QuasaRoSettingExists<T>(IPropertySettingsRepository settingsRepository)
        {
            // string.Contains is case-sensitive, so only the exact "(QuasaRo)" spelling is
            // detected.
            return settingsRepository.GetGlobals(typeof(T))
                .Any(setting => setting.DisplayName.Contains(QuasaRoDisplayKey));
        }
    }
}
