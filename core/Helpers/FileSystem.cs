using System;
using System.IO;

namespace VELNORA.Helpers
{
    /// <summary>
    /// File-system questions the program asks about paths, and the folder of its logs.
    /// </summary>
    public class FileSystem
    {
        /// <summary>
        /// When set, GetCurrentDirectory returns it (tests, start).
        /// </summary>
        public static string CurrentDirectory { get; set; }

        /// <summary>
        /// The folder of the logs: the override when set, else the program's folder.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            var directory = CurrentDirectory;
            if (!string.IsNullOrEmpty(directory))
            {
                return directory;
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public bool IsNewtworkPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            if (path.StartsWith(@"\\", StringComparison.Ordinal))
            {
                return true;
            }

            var drive = GetDrive(path);
            return drive != null && drive.DriveType == DriveType.Network;
        }

        public bool IsRemovablePath(string path)
        {
            var drive = GetDrive(path);
            return drive != null && (drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.CDRom);
        }

        /// <summary>
        /// Tells whether the current user may create files in the folder: tried with a
        /// throwaway file, so the answer also covers read-only media and shares.
        /// </summary>
        public bool HasWritePermission(string path)
        {
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            {
                return false;
            }

            var probe = Path.Combine(path, "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                {
                }

                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static DriveInfo GetDrive(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            try
            {
                var root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
                {
                    return null;
                }

                return new DriveInfo(root);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }
    }
}
