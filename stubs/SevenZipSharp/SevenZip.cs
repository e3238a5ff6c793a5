// Stand-in for SevenZipSharp, the SevenZip API over the native 7z.dll: NuGet does not serve it and
// 7z.dll does not load here. It holds only the members that Packer calls, and hands the work on to
// SharpCompress (read, test and extract zip, 7z, rar, tar, gz; append to a tar) and DotNetZip (append to
// a zip). No package here writes 7z, so appending to a 7z raises NotSupportedException.
using System;
using System.IO;
using System.Linq;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using SharpCompress.Common;
using SharpCompress.Readers;
using SharpCompress.Writers;

namespace SevenZip
{
    public class ArchiveFileInfo
    {
        public ulong Size { get; set; }
    }

    public class SevenZipExtractor : IDisposable
    {
        private static string libraryPath;
        private readonly string file;
        private readonly string password;
        private readonly Lazy<Tuple<string[], ArchiveFileInfo[]>> listing;

        public SevenZipExtractor(string archiveFullName) : this(archiveFullName, null) { }

        public SevenZipExtractor(string archiveFullName, string password)
        {
            file = archiveFullName;
            this.password = password;
            // read once, on first use, and kept: the list is read from several threads at once
            listing = new Lazy<Tuple<string[], ArchiveFileInfo[]>>(() =>
            {
                using (IArchive archive = Open())
                {
                    IArchiveEntry[] files = Files(archive);
                    return Tuple.Create(files.Select(e => e.Key).ToArray(),
                        files.Select(e => new ArchiveFileInfo { Size = (ulong)e.Size }).ToArray());
                }
            });
        }

        /// The native library is not loaded here; the path is only kept
        public static void SetLibraryPath(string libraryPath)
        {
            SevenZipExtractor.libraryPath = libraryPath;
        }

        public string[] ArchiveFileNames { get { return listing.Value.Item1; } }

        public ArchiveFileInfo[] ArchiveFileData { get { return listing.Value.Item2; } }

        public uint FilesCount { get { return (uint)ArchiveFileNames.Length; } }

        public long PackedSize { get { return new FileInfo(file).Length; } }

        /// True only when every entry reads through with the password given
        public bool Check()
        {
            try
            {
                using (IArchive archive = Open())
                {
                    foreach (IArchiveEntry entry in Files(archive))
                    {
                        using (Stream data = entry.OpenEntryStream())
                        {
                            data.CopyTo(Stream.Null);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ExtractArchive(string directory)
        {
            Directory.CreateDirectory(directory);
            using (IArchive archive = Open())
            {
                foreach (IArchiveEntry entry in archive.Entries)
                {
                    Extract(entry, directory);
                }
            }
        }

        public void ExtractFiles(string directory, params int[] indexes)
        {
            Directory.CreateDirectory(directory);
            using (IArchive archive = Open())
            {
                IArchiveEntry[] files = Files(archive);
                foreach (int index in indexes)
                {
                    Extract(files[index], directory);
                }
            }
        }

        /// Each call above opens and closes the archive itself: nothing stays open to release
        public void Dispose() { }

        private IArchive Open()
        {
            return ArchiveFactory.Open(file, new ReaderOptions { Password = password });
        }

        private static IArchiveEntry[] Files(IArchive archive)
        {
            return archive.Entries.Where(e => !e.IsDirectory).ToArray();
        }

        private static void Extract(IArchiveEntry entry, string directory)
        {
            entry.WriteToDirectory(directory, new ExtractionOptions { ExtractFullPath = true, Overwrite = true });
        }
    }

    public enum OutArchiveFormat { SevenZip, Zip, Tar }

    public enum CompressionMode { Append }

    public class SevenZipCompressor
    {
        public OutArchiveFormat ArchiveFormat { get; set; }

        public CompressionMode CompressionMode { get; set; }

        /// Appends the files, by their own names, to the archive on disk, in ArchiveFormat
        public void CompressFiles(string archiveName, params string[] fileFullNames)
        {
            if (ArchiveFormat == OutArchiveFormat.Tar)
            {
                using (TarArchive tar = TarArchive.Open(new MemoryStream(File.ReadAllBytes(archiveName))))
                {
                    foreach (string fileName in fileFullNames)
                    {
                        string key = Path.GetFileName(fileName);
                        foreach (TarArchiveEntry same in tar.Entries.Where(e => e.Key == key).ToArray())
                        {
                            tar.RemoveEntry(same);
                        }
                        tar.AddEntry(key, fileName);
                    }
                    tar.SaveTo(archiveName, new WriterOptions(CompressionType.None));
                }
                return;
            }
            if (ArchiveFormat != OutArchiveFormat.Zip)
            {
                throw new NotSupportedException("This stand-in writes no " + ArchiveFormat + " archives");
            }
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(archiveName))
            {
                foreach (string fileName in fileFullNames)
                {
                    zip.UpdateFile(fileName, "");
                }
                zip.Save();
            }
        }
    }
}
