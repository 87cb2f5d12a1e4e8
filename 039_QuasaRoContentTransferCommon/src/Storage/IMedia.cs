/*
 * Minimum contract for a media item: a readable physical path.
 */
namespace QuasaRo.ContentTransfer.Common.Storage
{
    public interface IMedia
    {
        string PhysicalPath { get; }
    }
}
