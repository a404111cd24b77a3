// Stand-in of the server core: the file system the migrator reads and writes through.
using System.Collections.Generic;
using System.IO;

namespace Octopus.Shared.Util
{
    public interface IOctopusFileSystem
    {
        bool DirectoryExists(string path);
        bool DirectoryIsEmpty(string path);
        bool FileExists(string path);
        void EnsureDirectoryExists(string path);
        void PurgeDirectory(string path, DeletionOptions options);
        void CopyDirectory(string sourcePath, string targetPath);
        IEnumerable<string> EnumerateFilesRecursively(string parentDirectoryPath, params string[] searchPatterns);
        Stream OpenFile(string path, FileMode mode, FileAccess access, FileShare share);
        string ReadAllText(string path);

        /// <summary>
        /// Writes the stream to the file, creating its folder: Created when there was no file,
        /// Unchanged when it already held the same bytes (left untouched), else Updated.
        /// </summary>
        ReplaceStatus Replace(string path, Stream stream);
    }

    public enum DeletionOptions
    {
        TryThreeTimes
    }
}
