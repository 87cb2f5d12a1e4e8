/*
 * Loads and saves the whole list of import settings as a single object under one application
 * settings key, in both synchronous and asynchronous forms. Each call resolves the database
 * settings helper afresh. Save replaces the entire list, so changing one entry means loading the
 * list, editing it and saving it again.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using System.Collections.Generic;

namespace QuasaRo.Core.Service.Jobs
{
    public static class ImportJobConfigFactory
    {
        /// <summary>
        /// Both loading and saving use this key.
        /// </summary>
        private const string ImportJobConfigKey = "ImportJobConfig";

        public static IList<ImportJobConfig> LoadConfig()
        {
            var settingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            return settingsHelper.GetObject<IList<ImportJobConfig>>(ImportJobConfigKey);
        }

        public static async System.Threading.Tasks.Task<IList<ImportJobConfig>> LoadConfigAsync()
        {
            var settingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            return await settingsHelper.GetObjectAsync<IList<ImportJobConfig>>(ImportJobConfigKey);
        }


        public static void SaveConfig(IList<ImportJobConfig> config)
        {
            var settingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            settingsHelper.SetObject(ImportJobConfigKey, config);
        }

        public static async System.Threading.Tasks.Task SaveConfigAsync(IList<ImportJobConfig> config)
        {
            var settingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            await settingsHelper.SetObjectAsync(ImportJobConfigKey, config);
        }
    }
}
