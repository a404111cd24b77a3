/*
 * Writes converted task log lines to files in an output folder and counts each line and file in
 * the import result. Lines are written to the file named by their FileName; when the name changes,
 * the current file is flushed and closed and the next one is opened. A file that already exists is
 * never overwritten, and all its lines are counted as skipped. Lines must arrive grouped by file
 * name: a name that comes back after another finds its own earlier file and is skipped. Dispose
 * must be called to flush and count the last file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Octopus.Shared.Util;

namespace Octopus.Migrator.Core.ImportProcess.TaskLogs
{
    public class TaskLogFileWriter : IDisposable
    {
        private readonly string outputDirectory;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ImportResult result;
        private string currentFileName;
        private StreamWriter currentStreamWriter;

        /// <summary>
        /// Makes sure each file name is counted as created only once.
        /// </summary>
        private readonly HashSet<string> filesWritten = new HashSet<string>();

        public TaskLogFileWriter(string outputDirectory, IOctopusFileSystem fileSystem, ImportResult result)
        {
            this.outputDirectory = outputDirectory;
            this.fileSystem = fileSystem;
            this.result = result;

            fileSystem.EnsureDirectoryExists(outputDirectory);
        }

        public void Write(TaskLogLine input)
        {
            // The first line always differs from the initial null name, unless its own name is
            // null. In that case no file is opened and the line is counted as skipped.
            if (input.FileName != currentFileName)
            {
                Flush();
                OpenNew(input.FileName);
            }

            // Null when the target file already existed, so every line for that file is skipped
            // until the name changes.
            if (currentStreamWriter == null)
            {
                result.Increment(ReplaceStatus.SkippedNoOverwrite, "TaskLog line");
                return;
            }

            result.Increment(ReplaceStatus.Created, "TaskLog line");
            currentStreamWriter.WriteLine(input.Entry);
        }

        private void OpenNew(string fileName)
        {
            currentFileName = fileName;

            var targetFilePath = Path.Combine(outputDirectory, fileName);
            // An existing file is left untouched. Its name still becomes current, so its lines are
            // skipped without checking the disk again.
            if (File.Exists(targetFilePath))
            {
                result.Increment(ReplaceStatus.SkippedNoOverwrite, "TaskLog file");
                return;
            }

            var targetFile = fileSystem.OpenFile(targetFilePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            currentStreamWriter = new StreamWriter(targetFile);
        }

        private void Flush()
        {
            if (currentStreamWriter == null)
                return;

            currentStreamWriter.Flush();
            currentStreamWriter.Dispose();
            currentStreamWriter = null;

            // A file is counted as created on its first close only.
            if (filesWritten.Contains(currentFileName))
                return;

            filesWritten.Add(currentFileName);
            result.Increment(ReplaceStatus.Created, "TaskLog file");
        }

        public void Dispose()
        {
            Flush();
        }
    }
}
