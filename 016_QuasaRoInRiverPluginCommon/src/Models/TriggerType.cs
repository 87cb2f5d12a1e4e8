/*
 * Trigger outcomes returned by validators; None is the default chainInput.
 */
namespace QuasaRo.InRiverPlugin.Common.Models
{
    public enum TriggerType
    {
        None,
        Create,
        Update,
        Delete
    }
}
