/*
 * A file entry exposing its name and its content read as text.
 */
namespace QuasaRo.Common.Lib.IO
{
    public interface IFolderItem
    {
        string Name { get; }

        string ReadText();
    }
}
