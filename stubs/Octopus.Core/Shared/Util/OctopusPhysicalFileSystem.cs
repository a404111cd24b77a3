// Stand-in of the server core: the file system on the local disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Octopus.Shared.Util
{
    public class OctopusPhysicalFileSystem : IOctopusFileSystem
    {
        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public bool DirectoryIsEmpty(string path)
        {
            return !Directory.EnumerateFileSystemEntries(path).Any();
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void EnsureDirectoryExists(string path)
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Deletes everything inside the folder and keeps the folder itself; with TryThreeTimes a
        /// failed attempt is retried twice after a short wait.
        /// </summary>
        public void PurgeDirectory(string path, DeletionOptions options)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    foreach (var file in Directory.GetFiles(path))
                        File.Delete(file);
                    foreach (var directory in Directory.GetDirectories(path))
                        Directory.Delete(directory, true);
                    return;
                }
                catch (IOException) when (options == DeletionOptions.TryThreeTimes && attempt < 3)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Copies every file below the source into the same place below the target, replacing
        /// files already there. A missing source copies nothing.
        /// </summary>
        public void CopyDirectory(string sourcePath, string targetPath)
        {
            if (!Directory.Exists(sourcePath))
                return;

            Directory.CreateDirectory(targetPath);
            foreach (var file in Directory.GetFiles(sourcePath))
                File.Copy(file, Path.Combine(targetPath, Path.GetFileName(file)), true);
            foreach (var directory in Directory.GetDirectories(sourcePath))
                CopyDirectory(directory, Path.Combine(targetPath, Path.GetFileName(directory)));
        }

        public IEnumerable<string> EnumerateFilesRecursively(string parentDirectoryPath, params string[] searchPatterns)
        {
            var patterns = searchPatterns.Length == 0 ? new[] {"*"} : searchPatterns;
            return patterns.SelectMany(pattern => Directory.EnumerateFiles(parentDirectoryPath, pattern, SearchOption.AllDirectories)).Distinct();
        }

        public Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return new FileStream(path, mode, access, share);
        }

        public string ReadAllText(string path)
        {
            return File.ReadAllText(path);
        }

        public ReplaceStatus Replace(string path, Stream stream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var content = bytes.ToArray();

            var existed = File.Exists(path);
            if (existed && File.ReadAllBytes(path).AsSpan().SequenceEqual(content))
                return ReplaceStatus.Unchanged;

            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, content);
            return existed ? ReplaceStatus.Updated : ReplaceStatus.Created;
        }
    }
}
