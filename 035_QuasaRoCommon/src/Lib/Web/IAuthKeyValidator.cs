/*
 * Validate returns nothing, so a rejected key can only surface as an exception or side effect.
 */
namespace QuasaRo.Common.Lib.Web
{
    public interface IAuthKeyValidator
    {
        void Validate(string keyToTest);
    }
}
