namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Flag tests on int values; flag is a mask (1, 2, 4, ... or a union such as 3).
    /// </summary>
    public static class BitUtil
    {
        /// <summary>
        /// True when every bit of flag is set in value.
        /// </summary>
        public static bool IsSet(int value, int flag)
        {
            return (value & flag) == flag;
        }

        /// <summary>
        /// Sets or clears the bits of flag and keeps the others.
        /// </summary>
        public static int Set(int value, int flag, bool on)
        {
            return on ? value | flag : value & ~flag;
        }
    }
}
