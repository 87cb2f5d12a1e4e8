/*
 * Holds two public integer values, settable directly or through the two-argument constructor.
 */
namespace QuasaRo.Installation.Classes
{
    public class IntPair
    {
        public int First, Second;

        public IntPair()
        {
        }

        public IntPair(int first, int second)
        {
            First = first;
            Second = second;
        }
    }
}
