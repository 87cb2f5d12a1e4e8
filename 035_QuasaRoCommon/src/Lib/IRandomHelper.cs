/*
 * Internal random number source with the same Next and NextDouble shapes as System.Random.
 */
namespace QuasaRo.Common.Lib
{
    internal interface IRandomHelper
    {
        int Next(int maxValue);

        int Next(int minValue, int maxValue);

        double NextDouble();
    }
}
