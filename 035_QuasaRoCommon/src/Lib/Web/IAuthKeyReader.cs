/*
 * Supplies the current auth key and reports whether that key can be changed.
 */
namespace QuasaRo.Common.Lib.Web
{
    public interface IAuthKeyReader
    {
        string ReadAuthKey();

        bool CanChange { get; }
    }
}
