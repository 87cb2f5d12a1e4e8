/*
 * Installer step that deletes a directory in a way that can be undone. Before deleting, it copies
 * the whole tree to a GUID-named folder under a TempPath. Rollback copies that tree back, and
 * Commit deletes it. Install may first move the target upward to parents that hold nothing else,
 * so _directoryToRemove can change during Install, and Rollback then recreates that higher
 * directory. Read-only entries block the removal unless forceDelete is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using EPiServer.Install;
using EPiServer.Install.Common;

namespace QuasaRo.Installation.Common
{
    public class RemoveIvDirectoryInstaller : Installer
    {
        private InstallationManager _installationManager;
        private DirectoryInfo _directoryToRemove;
        private DirectoryInfo _directoryBackup;
        private readonly bool _failIfNotEmpty;
        private readonly bool _forceDelete;
        private readonly bool _removeEmptyParents;
        private TempPath _tempPath;

        public RemoveIvDirectoryInstaller(InstallationManager installationManager,
                                          string directoryPath,
                                          bool failIfNotEmpty,
                                          bool forceDelete,
                                          bool removeEmptyParents)
        {
            _installationManager = installationManager;
            _directoryToRemove = new DirectoryInfo(directoryPath);
            _failIfNotEmpty = failIfNotEmpty;
            _forceDelete = forceDelete;
            _removeEmptyParents = removeEmptyParents;
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            if (_directoryToRemove == null)
            {
                return;
            }

            // A missing directory is not an error. Nothing is backed up, so Commit and Rollback
            // find no backup and do nothing.
            if (!_directoryToRemove.Exists)
            {
                return;
            }

            // This check runs on the requested directory, before any climbing to parents.
            if (_failIfNotEmpty &&
                (_directoryToRemove.GetDirectories().Length > 0 ||
                 _directoryToRemove.GetFiles().Length > 0))
            {
                throw new ApplicationException(string.Format(Resources.ErrorDeletingDirectoryFormat, _directoryToRemove.FullName));
            }

            // Example: removing C:\a\b\c, where b holds only c and a holds only b, climbs to C:\a.
            // The climb stops at a parent that has other entries, or at a directory whose parent
            // is the drive root, so the target never becomes a root itself.
            while (_removeEmptyParents && IsOnlySibling(_directoryToRemove) && !IsRoot(_directoryToRemove.Parent))
            {
                _directoryToRemove = _directoryToRemove.Parent;
            }

            // Without forceDelete, a read-only flag on the directory itself or on any entry below
            // it stops the removal before a backup is made. FirstOrDefault stops the lazy search
            // at the first hit.
            if (!_forceDelete)
            {
                if (IsReadOnly(_directoryToRemove))
                {
                    throw new InvalidOperationException(string.Format(
                     "Failed to remove directory \"{0}\". The directory contains read-only files.", _directoryToRemove.FullName));
                }
                if(GetAllReadOnlyFiles(_directoryToRemove, true).FirstOrDefault() != null)
                {
                    throw new InvalidOperationException(string.Format(
                     "Failed to remove directory \"{0}\". The directory contains read-only files.", _directoryToRemove.FullName));
                }
            }

            // Only the first character of the full path is passed to TempPath; for a local path,
            // that is the drive letter.
            _tempPath = new TempPath(_directoryToRemove.FullName[0]);

            _directoryBackup = new DirectoryInfo(Path.Combine(_tempPath.FullName, Guid.NewGuid().ToString()));
            _directoryBackup.Create();
            CopyDirectoriesWithContent(_directoryToRemove, _directoryBackup);

            // The backup keeps the original attributes; read-only flags are cleared on the
            // original so the recursive delete can remove it.
            ClearReadOnly(_directoryToRemove);
            // ClearReadOnly covers only the entries below the directory, so the directory's own
            // flag is cleared separately.
            _directoryToRemove.Attributes &= ~FileAttributes.ReadOnly;

            _directoryToRemove.Delete(true);
        }

        /// <summary>
        /// Copies the files with overwrite, then recreates each subdirectory and recurses into it.
        /// Used both to make the backup and to restore from it.
        /// </summary>
        internal static void CopyDirectoriesWithContent(DirectoryInfo sourceDir, DirectoryInfo targetDir)
        {
            FileInfo[] files = sourceDir.GetFiles();
            foreach (FileInfo f in files)
            {
                f.CopyTo(Path.Combine(targetDir.FullName, f.Name), true);
            }

            DirectoryInfo[] dirs = sourceDir.GetDirectories();
            foreach (DirectoryInfo d in dirs)
            {
                DirectoryInfo dirCopy = targetDir.CreateSubdirectory(d.Name);
                CopyDirectoriesWithContent(d, dirCopy);
            }
        }

        private bool IsRoot(DirectoryInfo dir)
        {
            // Compares case-insensitively, so "C:\" and "c:\" count as the same root.
            return dir.FullName.Equals(dir.Root.FullName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only when the parent exists, has no files, and has exactly one subdirectory whose
        /// name matches this one, ignoring case.
        /// </summary>
        private bool IsOnlySibling(DirectoryInfo dir)
        {
            DirectoryInfo parent = dir.Parent;
            return parent != null &&
                parent.Exists &&
                parent.GetFiles().Length == 0 &&
                parent.GetDirectories().Length == 1 &&
                parent.GetDirectories()[0].Name.Equals(dir.Name, StringComparison.OrdinalIgnoreCase);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            // Read-only flags copied into the backup are cleared first, so Delete(true) can remove
            // it.
            if (_directoryBackup != null)
            {
                ClearReadOnly(_directoryBackup);
                _directoryBackup.Delete(true);
            }

            if (_tempPath != null)
            {
                _tempPath.Dispose();
            }
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);

            // Recreates the directory that was actually removed, which may be a climbed parent,
            // and copies the backup into it. The backup is then removed the same way Commit does.
            if (_directoryBackup != null && Directory.Exists(_directoryBackup.FullName))
            {
                _directoryToRemove.Create();
                CopyDirectoriesWithContent(_directoryBackup, _directoryToRemove);
                ClearReadOnly(_directoryBackup);
                _directoryBackup.Delete(true);
            }

            if (_tempPath != null)
            {
                _tempPath.Dispose();
            }
        }

        /// <summary>
        /// Read-only files would make the recursive delete fail, so the flag is cleared first on
        /// every entry below dir.
        /// </summary>
        private static void ClearReadOnly(DirectoryInfo dir)
        {
            foreach (var file in GetAllReadOnlyFiles(dir, true))
            {
                file.Attributes &= ~FileAttributes.ReadOnly;
            }
        }

        private static IEnumerable<FileSystemInfo> GetAllReadOnlyFiles(DirectoryInfo dir, bool recursive)
        {
            // Yields the read-only entries directly inside dir, both files and subdirectories,
            // before descending. Results are produced lazily as the caller enumerates.
            foreach (FileSystemInfo f in from f in dir.GetFileSystemInfos() where IsReadOnly(f) select f)
            {
                yield return f;
            }

          

            if(recursive)
            {
                foreach (DirectoryInfo d in dir.GetDirectories())
                {
                    foreach (FileSystemInfo f in GetAllReadOnlyFiles(d, recursive))
                    {
                        yield return f;
                    }
                }
            }
        }

        private static bool IsReadOnly(FileSystemInfo item)
        {
            return (item.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
        }
    }
}
