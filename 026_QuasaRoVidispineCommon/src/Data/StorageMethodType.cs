/*
 * Names the two storage method kinds as an enum.
 */
namespace QuasaRo.Vidispine.Common.Data
{
    public enum StorageMethodType
    {
        /// <summary>
        /// NONE is zero, so it is the default value.
        /// </summary>
        NONE,
        AUTO,
    }
}
