/*
 * Tests Compression directly, without the main window, using sample archives built with DotNetZip
 * and SharpCompress inside a fresh temp folder. xUnit creates a new instance for each test, so
 * neither the folder nor the Compression object is shared between tests. Modal password prompts
 * are answered by a WinForms timer that finds the open modal form, fills its text boxes and clicks
 * its accept button. Shell launches are wrapped so that a platform without a handler does not fail
 * the test. Three verbs are driven through onOpenFile: "o" opens an archive, "d" extracts it
 * beside itself, and "a" builds a named archive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;
using SharpCompress.Archives;
using SharpCompress.Archives.Tar;
using SharpCompress.Common;
using SharpCompress.Writers;
using Xunit;

namespace Packer.Tests
{
    public class CompressionTests : IDisposable
    {
        /// <summary>
        /// The GUID in the name keeps each run apart from other runs and from leftover folders.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "packer-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Compression compression = new Compression(new OpenFileDialog(), new SaveFileDialog(), new FolderBrowserDialog());

        public CompressionTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // The recursive delete removes the sample archives and any output extracted into this
            // folder.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Every call writes the same sample.zip, holding 5 and 9 ASCII bytes, one entry of them in
        /// a subfolder; when a password is given, the entries are AES-256 encrypted.
        /// </summary>
        private string MakeZip(string password = null)
        {
            string path = Path.Combine(dir, "sample.zip");
            using (ZipFile zip = new ZipFile())
            {
                if (password != null)
                {
                    zip.Password = password;
                    zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                }
                zip.AddEntry("a.txt", "alpha", Encoding.ASCII);
                zip.AddEntry("sub/b.txt", "beta-beta", Encoding.ASCII);
                zip.Save(path);
            }
            return path;
        }

        /// Process.Start of a folder or document raises Win32Exception under Debian's Mono; Windows hands it to Explorer
        private static void Shell(Action job)
        {
            // Only Win32Exception is swallowed, so any other failure inside the job still fails
            // the test.
            try { job(); } catch (Win32Exception) { }
        }

        /// Answers the modal dialogs this thread shows next, in turn: the text for an InputBox, then OK
        private static void Answer(params string[] answers)
        {
            Queue<string> queue = new Queue<string>(answers);
            // A WinForms timer ticks only on this thread's message loop, which the modal dialog's
            // own loop supplies; it must therefore be started before the call that shows the
            // dialog.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                // Each modal dialog found uses up one answer, which goes into every TextBox on the
                // form before OK is clicked.
                string answer = queue.Dequeue();
                foreach (TextBox box in dialog.Controls.OfType<TextBox>())
                    box.Text = answer;
                dialog.AcceptButton.PerformClick();
                // Once the last answer is used the timer stops, so later dialogs are left alone.
                if (queue.Count == 0)
                    timer.Stop();
            };
            timer.Start();
        }

        [Fact]
        public void OpenVerbListsEveryEntryWithSizesAndTotals()
        {
            string zip = MakeZip();
            Assert.Equal(1, compression.onOpenFile(new[] { "o", zip }));
            Compression.StreamingArchive archive = compression.StreamedArchive;
            Assert.Equal(new[] { "a.txt", "sub/b.txt" }, archive.Filenames);
            // 5 and 9 are the byte lengths of "alpha" and "beta-beta", which gives the 14 below;
            // CompressedSize is the zip file's own length.
            Assert.Equal(new ulong[] { 5, 9 }, archive.FileSizes);
            Assert.Equal(14UL, archive.UncompressedSize);
            Assert.Equal(new FileInfo(zip).Length, archive.CompressedSize);
        }

        [Fact]
        public void LockedArchiveAsksAgainUntilTheRightPassword()
        {
            // The answers are queued before the call because onOpenFile blocks in the prompt. The
            // wrong password leads to a second prompt, and "secret" then opens the archive.
            Answer("wrong", "secret");
            Assert.Equal(1, compression.onOpenFile(new[] { "o", MakeZip("secret") }));
            compression.ExtractFilestoTemp();
            Assert.Equal("alpha", File.ReadAllText(compression.GetfilestoTemp(new[] { "a.txt" })[0]));
        }

        [Fact]
        public void OpenFailsWithoutPasswordAndOnNonArchives()
        {
            // An empty password leaves the locked archive unopened, giving 0; one more empty
            // answer is queued for the non-archive.
            Answer("", "");
            Assert.Equal(0, compression.onOpenFile(new[] { "o", MakeZip("secret") }));
            string notArchive = Path.Combine(dir, "notes.zip");
            File.WriteAllText(notArchive, "not an archive");
            Answer("");
            Assert.Equal(0, compression.onOpenFile(new[] { "o", notArchive }));
        }

        [Fact]
        public void DroppedFilesAreAppendedToTheArchiveTheListAndTheTempCopy()
        {
            string zip = MakeZip();
            compression.onOpenFile(new[] { "o", zip });
            compression.ExtractFilestoTemp();
            string added = Path.Combine(dir, "c.txt");
            File.WriteAllText(added, "gamma");
            // A return of 1 means the file was appended: the new name comes last in both the
            // in-memory list and the zip on disk, and its temp copy can be read.
            Assert.Equal(1, compression.RefreshFile(new[] { added }));
            Assert.Equal(new[] { "a.txt", "sub/b.txt", "c.txt" }, compression.StreamedArchive.Filenames);
            using (ZipFile onDisk = ZipFile.Read(zip))
                Assert.Equal(new[] { "a.txt", "sub/b.txt", "c.txt" }, onDisk.Entries.Select(e => e.FileName));
            Assert.Equal("gamma", File.ReadAllText(compression.GetfilestoTemp(new[] { "c.txt" })[0]));

            string tar = Path.Combine(dir, "sample.tar");
            using (TarArchive archive = TarArchive.Create())
            {
                archive.AddEntry("a.txt", new MemoryStream(Encoding.ASCII.GetBytes("alpha")), true, 5);
                archive.SaveTo(tar, new WriterOptions(CompressionType.None));
            }
            // The same drop on a tar must rewrite the file in place while keeping it a tar.
            compression.onOpenFile(new[] { "o", tar });
            compression.RefreshFile(new[] { added });
            Assert.Equal(new[] { "a.txt", "c.txt" }, compression.StreamedArchive.Filenames);
            using (IArchive onDisk = ArchiveFactory.Open(tar))
                Assert.Equal(ArchiveType.Tar, onDisk.Type);
        }

        [Fact]
        public void ExtractHereWritesOnlyTheSelectedEntries()
        {
            compression.onOpenFile(new[] { "o", MakeZip() });
            string target = Path.Combine(dir, "out");
            Shell(() => compression.ExtractFilestoDir(new[] { 1 }, target));
            Assert.Equal("beta-beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
            Assert.False(File.Exists(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void OpenSingleFileExtractsTheEntryToTempAndNothingOutsideIt()
        {
            string zip = Path.Combine(dir, "escape.zip");
            using (ZipFile archive = new ZipFile())
            {
                archive.AddEntry("packer-single.txt", "single");
                // The name climbs one level with "..", and opening it must leave nothing above the
                // temp folder.
                archive.AddEntry("../packer-escape.txt", "escape");
                archive.Save(zip);
            }
            compression.onOpenFile(new[] { "o", zip });
            string inside = Path.Combine(Path.GetTempPath(), "packer-single.txt");
            string outside = Path.Combine(Path.GetTempPath(), "..", "packer-escape.txt");
            // The old copy is deleted first, so the file found afterwards proves that this run
            // wrote it.
            File.Delete(inside);
            Shell(() => compression.OpenSingleFile(0));
            compression.OpenSingleFile(1);
            Assert.Equal("single", File.ReadAllText(inside));
            Assert.False(File.Exists(outside));
        }

        [Fact]
        public void DraggedEntriesNameTheirExtractedCopiesInTemp()
        {
            compression.onOpenFile(new[] { "o", MakeZip() });
            compression.ExtractFilestoTemp();
            // another Compression, finalized while this one still lists its temp copies
            System.Threading.Thread other = new System.Threading.Thread(() => new Compression());
            other.Start();
            other.Join();
            // Forcing collection and finalization here lets the other instance's finalizer run
            // before this instance's temp copies are read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            string[] files = compression.GetfilestoTemp(new[] { "a.txt", "sub/b.txt" });
            Assert.Equal(new[] { "alpha", "beta-beta" }, files.Select(File.ReadAllText));
        }

        [Fact]
        public void ExtractVerbFillsTheFolderNamedAfterTheArchive()
        {
            // "d" extracts into a folder named after the archive without its extension, beside it:
            // sample.zip fills dir/sample.
            Shell(() => compression.onOpenFile(new[] { "d", MakeZip() }));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "sample", "a.txt")));
            Assert.Equal("beta-beta", File.ReadAllText(Path.Combine(dir, "sample", "sub", "b.txt")));
        }

        [Fact]
        public void NamedArchiveVerbPutsFilesAtTheRootAndFoldersUnderTheirNames()
        {
            string file = Path.Combine(dir, "a.txt");
            File.WriteAllText(file, "alpha");
            string folder = Path.Combine(dir, "docs");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "b.txt"), "beta");
            // The result 2 is the value that makes Main return without showing a window. The
            // archive ends up in dir, with the file at its root and the folder's contents under
            // docs/.
            Assert.Equal(2, compression.onOpenFile(new[] { "a", "out.zip", file, folder }));
            using (ZipFile zip = ZipFile.Read(Path.Combine(dir, "out.zip")))
                Assert.Equal(new[] { "a.txt", "docs/b.txt" }, zip.Entries.Where(e => !e.IsDirectory).Select(e => e.FileName));
        }
    }
}
