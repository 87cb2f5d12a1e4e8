/*
 * Reports the database version number and whether setup has completed.
 */
namespace QuasaRo.Common.Services
{
    public interface IStatusService: IService
    {
        int GetDatabaseVersion();
        bool IsSetupCompleted();
    }
}
