/*
 * Names seven storage states as an enum.
 */
namespace QuasaRo.Vidispine.Common.Data
{
    public enum StorageState
    {
        /// <summary>
        /// NONE is zero and the default, and order sets each value.
        /// </summary>
        NONE, READY, OFFLINE, FAILED, DISABLED, EVACUATING, EVACUATED
    }
}
