using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Extensions
{
    public static class ZipArchiveExtension
    {
        /// <summary>
        ///     Zip directory using native compress, allow during and flat structure.
        /// </summary>
        /// <param name="zipArchive">Zip archive to receive content.</param>
        /// <param name="srcDir">Source directory.</param>
        /// <param name="excludeFileList">List of file names to ignore during compressing.</param>
        /// <param name="excludeDirList">List of directory names to ignore during compressing.</param>
        /// <param name="rootDir">
        ///     Directory for the files located inside the zip. Default blank value is to be used for flattening the files
        ///     structure
        /// </param>
        /// <exception cref="Exception">Thrown when the source directory doesn't exist.</exception>
        public static void ZipDirectory(this ZipArchive zipArchive, string srcDir,
            IEnumerable<Regex> excludeFileList = null,
            IEnumerable<Regex> excludeDirList = null,
            string rootDir = "")
        {
            // A missing source folder fails here before any entry is written, so a bad path never
            // leaves a half-filled archive.
            if (!Directory.Exists(srcDir))
            {
                throw new Exception("source directory for zipping doesn't exit");
            }

            var dir = new DirectoryInfo(srcDir);

            var fileList = dir.GetFiles().ToList();
            fileList.ForEach(file =>
            {
                // A file is skipped if any exclude pattern matches its bare name, not its full
                // path, so one pattern can hit files at every depth.
                if (excludeFileList == null || excludeFileList.Where(rule => rule.IsMatch(file.Name)).Count() == 0)
                {
                    // With an empty rootDir files sit at the archive root; the same name met twice
                    // in different folders then becomes two entries with one path.
                    zipArchive.CreateEntryFromFile(file.FullName,
                        string.IsNullOrEmpty(rootDir) ? file.Name : rootDir + "\\" + file.Name);
                }
            });

            var dirList = dir.GetDirectories().ToList();
            dirList.ForEach(directory =>
            {
                // Excluding a folder also drops everything below it, because that folder is never
                // walked.
                if (excludeDirList == null ||
                    excludeDirList.Where(rule => rule.IsMatch(directory.Name)).Count() == 0)
                {
                    // The child path is built on top of rootDir, so a tree under "a" gives entries
                    // like "a\b\file.txt", and the exclude lists carry down every level.
                    zipArchive.ZipDirectory(directory.FullName, excludeFileList, excludeDirList,
                        (!string.IsNullOrEmpty(rootDir) ? rootDir + "\\" : "") + directory.Name);
                }
            });
        }
    }
}
