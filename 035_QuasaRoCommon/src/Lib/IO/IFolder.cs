/*
 * Abstracts a folder that reports whether it exists, lists files matching a pattern, and opens
 * subfolders by name.
 */
using System.Collections.Generic;

namespace QuasaRo.Common.Lib.IO
{
    public interface IFolder
    {
        bool Exists { get; }

        IList<IFolderItem> GetFiles(string pattern);

        IFolder GetSubFolder(string name);
    }
}
