/*
 * Tells ticket change subscribers whether an entry was added or removed.
 */
namespace QuasaRo.Core.DataAccess.Entities
{
    public enum TicketEntryChange
    {
        Added,
        Removed
    }
}
