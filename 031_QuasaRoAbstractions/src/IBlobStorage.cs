/*
 * Asynchronous blob storage contracts: a storage hands out containers by name, and a container can
 * be checked, created, appended to per file, read whole per file, and deleted per file or
 * entirely.
 */
namespace QuasaRo.Abstractions
{
    public interface IBlobStorage
    {
        IBlobContainer GetBlobContainer(string containerName);
    }

    public interface IBlobContainer
    {
        System.Threading.Tasks.Task<bool> ExistsAsync();

        System.Threading.Tasks.Task CreateAsync();

        System.Threading.Tasks.Task AppendAsync(string fileName, byte[] data);

        System.Threading.Tasks.Task<byte[]> ReadAllAsync(string fileName);

        System.Threading.Tasks.Task DeleteAsync();

        System.Threading.Tasks.Task DeleteAsync(string fileName);
    }
}
