/*
 * Produces a string key from a requested length argument.
 */
namespace QuasaRo.Core.Lib
{
    public interface IKeyGenerator
    {
        string GenerateKey(int length);
    }
}
