using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Extensions;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using Xunit;

namespace TouchpointAnalyticsClientCommons.Tests
{
    /// <summary>
    /// A caller's cache of records in one encrypted file, named after the file.
    /// </summary>
    internal class DeviceCache : SerializedCache
    {
        /// <summary>
        /// The cache is named after its file.
        /// </summary>
        public DeviceCache(string path, int maxFileSize) : base(path, typeof(Device), Path.GetFileName(path), maxFileSize)
        {
        }
    }

    public class FilesAndArchivesTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        private readonly DirectoryInfo _dir = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "FilesAndArchivesTests" + Guid.NewGuid().ToString("N")));

        public FilesAndArchivesTests()
        {
            Library.Start();
            _dir.Create();
        }

        public void Dispose()
        {
            _dir.Delete(true);
        }

        [Fact]
        public void EncryptedLineReadsBackAndIsNotStoredInClear()
        {
            string path = Path.Combine(_dir.FullName, "secret.txt");

            Assert.True(FileSystemUtils.WriteLine(path, "serial=FilesAndArchivesTests", false, encrypt: true));

            // The plain text must not appear anywhere in the file, not merely differ from it.
            Assert.DoesNotContain("FilesAndArchivesTests", File.ReadAllText(path));
            Assert.Equal("serial=FilesAndArchivesTests", FileSystemUtils.ReadLine(path, true));
        }

        [Fact]
        public void ShrinkFileKeepsTheNewestLines()
        {
            string path = Path.Combine(_dir.FullName, "samples.csv");
            File.WriteAllLines(path, Enumerable.Range(1, 10).Select(i => "line" + i));

            // Keeping 0.7 of the 10 lines away leaves the newest 3.
            FileSystemUtils.ShrinkFile(path, 0.7);

            Assert.Equal(new[] { "line8", "line9", "line10" }, File.ReadAllLines(path));
        }

        [Fact]
        public void ZipDirectoryKeepsTheTreeAndSkipsExcludedFilesAndFolders()
        {
            DirectoryInfo source = _dir.CreateSubdirectory("source");
            File.WriteAllText(Path.Combine(source.FullName, "keep.txt"), "1");
            File.WriteAllText(Path.Combine(source.FullName, "trace.log"), "22");
            File.WriteAllText(Path.Combine(source.CreateSubdirectory("sub").FullName, "inner.txt"), "333");
            File.WriteAllText(Path.Combine(source.FullName, "sub", "inner.log"), "4444");
            File.WriteAllText(Path.Combine(source.CreateSubdirectory("skip").FullName, "hidden.txt"), "55555");
            string zipPath = Path.Combine(_dir.FullName, "out.zip");

            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                // File patterns match file names and folder patterns match folder names; ^skip$
                // excludes the whole skip folder.
                zip.ZipDirectory(source.FullName, new[] { new Regex(@"\.log$") }, new[] { new Regex("^skip$") });
            }

            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                // Entry names keep the relative path with a backslash separator.
                Assert.Equal(new[] { "keep.txt", @"sub\inner.txt" }, zip.Entries.Select(entry => entry.FullName).OrderBy(name => name));
            }
            // FolderSize counts every file on disk, excluded ones too: 1 + 2 + 3 + 4 + 5 = 15
            // bytes.
            Assert.Equal(15, FileSystemUtils.FolderSize(source));
        }

        private static List<Device> Devices(params string[] names) => names.Select(n => new Device(n)).ToList();

        private static string[] Names(SerializedCache cache) => cache.DeserealizedList.Cast<Device>().Select(d => d.Name).ToArray();

        private static string[] Stored(string path)
        {
            // A size of 0 is used only to read; this cache never appends.
            var cache = new DeviceCache(path, 0);
            cache.LoadFromFile(false);
            return Names(cache);
        }

        [Fact]
        public void CacheKeepsEachRecordOnceAcrossCompressionAndHistoryLoads()
        {
            string path = Path.Combine(_dir.FullName, "devices.dat");
            var cache = new DeviceCache(path, 1 << 20);
            cache.AppendToFile(Devices("A"));
            cache.LoadFromFile(false);
            cache.AppendToFile(Devices("B"));
            Assert.Equal(new[] { "A", "B" }, Stored(path));

            // A 1-byte limit forces the next append to start the file over, so it ends up holding
            // only C.
            var full = new DeviceCache(path, 1);
            full.LoadFromFile(false);
            full.AppendToFile(Devices("C"));
            Assert.Equal(new[] { "C" }, Stored(path));

            var withHistory = new DeviceCache(path, 1 << 20);
            // Loading with history also returns records moved out of the current file.
            withHistory.LoadFromFile(true);
            Assert.Equal(new[] { "A", "B", "C" }, Names(withHistory));
            withHistory.AppendToFile(Devices("D"));
            // Records loaded from history are not written back; the file gains only the new
            // record.
            Assert.Equal(new[] { "C", "D" }, Stored(path));
        }

        [Fact]
        public void CacheAppendLeavesAFileItCannotReadAsItIs()
        {
            string path = Path.Combine(_dir.FullName, "unreadable.dat");
            File.WriteAllText(path, "not encrypted");

            // The append fails with IOException and leaves an unreadable file untouched.
            Assert.Throws<IOException>(() => new DeviceCache(path, 1 << 20).AppendToFile(Devices("A")));
            Assert.Equal("not encrypted", File.ReadAllText(path));
        }
    }
}
