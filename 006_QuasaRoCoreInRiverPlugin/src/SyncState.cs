/*
 * Holds one flag, IgnoreEvent, placed in context around metadata saves.
 */
namespace QuasaRo.Core.InRiverPlugin
{
    internal class SyncState
    {
        public bool IgnoreEvent { get; set; }
    }
}
