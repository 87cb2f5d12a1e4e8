/*
 * Declares asynchronous reading and writing of a string value by key and language.
 */
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface ITranslationRepository:IIvRepositoryBase
    {
        Task<string> GetAsync(string key,string lang);
        Task SetAsync(string key, string lang, string value);
    }
}
