/*
 * Reports the database schema version and whether setup is complete, reading both from an
 * IDbApplicationSettingsHelper resolved once from IVObjectFactory and then cached; unlike
 * ServiceBase it has no user context or factories.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    internal class StatusService : IStatusService
    {
        private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

        private IDbApplicationSettingsHelper DbApplicationSettingsHelper
        {
            get
            {
                return _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());
            }
        }

        public virtual int GetDatabaseVersion()
        {
            // Each call returns the helper's current property value; this class keeps no copy of
            // it.
            return DbApplicationSettingsHelper.DatabaseSchemaVersion;
        }

        public virtual bool IsSetupCompleted()
        {
            return DbApplicationSettingsHelper.SetupCompleted;
        }
    }
}
