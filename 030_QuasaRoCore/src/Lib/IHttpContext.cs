/*
 * Gets and sets objects by their type alone, with no other key.
 */
namespace QuasaRo.Core.Lib
{
    public interface IHttpContext
    {
        T Get<T>() where T : class;

        void Set<T>(T val) where T : class;
    }
}
