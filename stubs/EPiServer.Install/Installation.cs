// Stand-in for EPiServer.Install (EPiServer Deployment Center's installer library), which no registry serves.
// Holds the installation manager, progress reporting, temporary folders, file backups and the password hash
// the QuasaRo installer uses. The manager runs an Installer's Install, then Commit, or Rollback on failure.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace EPiServer.Install
{
    public enum ProgressType
    {
        Verbose,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Reports installation progress: raises Progress and writes to Trace.
    /// </summary>
    public class ProgressReporter
    {
        public event Action<ProgressType, string> Progress;

        public virtual void WriteProgress(ProgressType type, string message)
        {
            Trace.WriteLine(type + ": " + message);
            var handler = Progress;
            if (handler != null)
            {
                handler(type, message);
            }
        }

        public virtual void WriteProgress(Exception exception, string message)
        {
            WriteProgress(ProgressType.Error, message + (exception != null ? ": " + exception : ""));
        }
    }

    public class InstallationManager : ProgressReporter
    {
        public Guid Id { get; private set; }

        public InstallationManager() : this(Guid.NewGuid())
        {
        }

        protected InstallationManager(Guid id)
        {
            Id = id;
        }

        public static InstallationManager Create(Guid id)
        {
            return new InstallationManager(id);
        }

        /// <summary>
        /// Runs the installer's Install; on success Commit, on failure Rollback and rethrow.
        /// </summary>
        public virtual void Install(Installer installer)
        {
            var state = new Hashtable();
            try
            {
                installer.Install(state);
            }
            catch (Exception ex)
            {
                WriteProgress(ex, "Installation failed, rolling back");
                try
                {
                    installer.Rollback(state);
                }
                catch (Exception rollbackException)
                {
                    WriteProgress(rollbackException, "Rollback failed");
                }
                throw;
            }
            installer.Commit(state);
        }
    }

    /// <summary>
    /// A fresh temporary folder; the drive letter of the original API only matters on Windows.
    /// Dispose removes the folder and what it holds.
    /// </summary>
    public class TempPath : IDisposable
    {
        private readonly DirectoryInfo _directory;

        public TempPath(char drive)
        {
            string root = Path.GetTempPath();
            if (Path.DirectorySeparatorChar == '\\' && char.IsLetter(drive))
            {
                root = Path.Combine(drive + ":\\", "Temp");
            }
            _directory = Directory.CreateDirectory(Path.Combine(root, "EPiInstall" + Guid.NewGuid().ToString("N")));
        }

        public string FullName
        {
            get { return _directory.FullName; }
        }

        public void Dispose()
        {
            _directory.Refresh();
            if (_directory.Exists)
            {
                _directory.Delete(true);
            }
        }
    }

    /// <summary>
    /// Copy of a file kept beside it, restored on rollback and deleted on commit.
    /// </summary>
    public class FileBackup
    {
        private readonly FileInfo _file;
        private string _backupPath;

        public FileBackup(FileInfo file)
        {
            _file = file;
        }

        public void Backup()
        {
            _backupPath = _file.FullName + "." + Guid.NewGuid().ToString("N") + ".bak";
            File.Copy(_file.FullName, _backupPath, true);
        }

        public void Restore()
        {
            if (_backupPath != null && File.Exists(_backupPath))
            {
                File.Copy(_backupPath, _file.FullName, true);
            }
        }

        public void Delete()
        {
            if (_backupPath != null && File.Exists(_backupPath))
            {
                File.Delete(_backupPath);
            }
            _backupPath = null;
        }

        public override string ToString()
        {
            return _backupPath ?? _file.FullName;
        }
    }

    /// <summary>
    /// Counts finished steps of a task and reports the percentage.
    /// </summary>
    public class TaskProgressPercentHelper
    {
        private readonly ProgressReporter _reporter;
        private readonly int _steps;
        private int _done;

        public TaskProgressPercentHelper(ProgressReporter reporter, int steps)
        {
            _reporter = reporter;
            _steps = steps;
        }

        public void StepPercentComplete()
        {
            _done++;
            if (_reporter != null && _steps > 0)
            {
                _reporter.WriteProgress(ProgressType.Verbose, string.Format("{0}% complete", Math.Min(100, _done * 100 / _steps)));
            }
        }
    }

    /// <summary>
    /// Salted PBKDF2 hash as "iterations:salt:hash" (base64), the form the QuasaRo Core reads.
    /// </summary>
    public static class PasswordUtil
    {
        private const int SaltByteSize = 24;
        private const int HashByteSize = 24;
        private const int Pbkdf2Iterations = 1000;

        public static string CreateHash(string password)
        {
            var salt = new byte[SaltByteSize];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }
            var hash = Compute(password, salt, Pbkdf2Iterations, HashByteSize);
            return Pbkdf2Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool ValidatePassword(string password, string correctHash)
        {
            if (string.IsNullOrEmpty(correctHash))
            {
                return false;
            }
            var split = correctHash.Split(':');
            var hash = Convert.FromBase64String(split[2]);
            var test = Compute(password, Convert.FromBase64String(split[1]), int.Parse(split[0]), hash.Length);
            var diff = (uint)hash.Length ^ (uint)test.Length;
            for (int i = 0; i < hash.Length && i < test.Length; i++)
            {
                diff |= (uint)(hash[i] ^ test[i]);
            }
            return diff == 0;
        }

        private static byte[] Compute(string password, byte[] salt, int iterations, int bytes)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt) { IterationCount = iterations })
            {
                return pbkdf2.GetBytes(bytes);
            }
        }
    }

    /// <summary>
    /// Inclusive range of assembly versions.
    /// </summary>
    public class VersionRange
    {
        public Version Min { get; private set; }
        public Version Max { get; private set; }

        public VersionRange(string min, string max)
        {
            Min = new Version(min);
            Max = new Version(max);
        }

        public bool Contains(Version version)
        {
            return version != null && version >= Min && version <= Max;
        }
    }
}
