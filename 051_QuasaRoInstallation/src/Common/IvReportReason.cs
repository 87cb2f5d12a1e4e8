/*
 * Lists report reasons: a missing configuration file error and a manual SDK user warning.
 */
namespace QuasaRo.Installation.Common
{
    public enum IvReportReason
    {
        IvError_ConfigurationFileMissing,
        IvWarning_IdpEnterManualSdkUser
    }
}
