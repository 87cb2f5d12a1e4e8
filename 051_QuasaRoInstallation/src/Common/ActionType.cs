/*
 * Lists wizard actions; None is -1, so Install starts at zero.
 */
namespace QuasaRo.Installation.Common
{
    public enum ActionType
    {
        None = -1,
        Install,
        Uninstall,
        Upgrade
    }
}
