/*
 * Lets a WinForms user browse, extract, create and extend archives. SevenZipSharp
 * (SevenZipExtractor and SevenZipCompressor) reads, extracts and appends, and DotNetZip (Ionic.Zip
 * ZipFile) builds plain zip and self-extracting archives. Shell arguments enter through
 * onOpenFile, which acts on a one-letter verb; the explorer path goes through ExploreFile, which
 * builds a StreamingArchive that opens a temp copy of the archive and caches its entry names and
 * sizes. RefreshFile, ExtractFiles, ExtractFilestoTemp, ExtractFilestoDir and OpenSingleFile all
 * read StreamedArchive, so one of those two entry points must have run first. Instances share a
 * static counter, and the finalizer that brings it to zero deletes the shared xrar temp folder.
 */
using System;
using System.Collections.Concurrent;
using SevenZip;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using Ionic.Zip;
using Microsoft.VisualBasic;
namespace Packer
{
    public class Compression
    {
        /// <summary>
        /// The three dialogs stay null under the parameterless constructor, so the methods that
        /// show or configure a dialog need the three-argument constructor.
        /// </summary>
        private OpenFileDialog dOpenFileDialog;
        private SaveFileDialog dSaveFileDialog;
        private FolderBrowserDialog dFolderDialog;
        /// <summary>
        /// Null until ExploreFile or the "o" verb of onOpenFile sets it; RefreshFile swaps in a
        /// fresh instance.
        /// </summary>
        public StreamingArchive StreamedArchive;
        private String m_TempPath;
        /// Instances not yet finalized; they share the temporary folder
        private static int instances;
        public Compression(OpenFileDialog open,SaveFileDialog save , FolderBrowserDialog folder)
        {
            dOpenFileDialog = open;
            dSaveFileDialog = save;
            dFolderDialog = folder;
            // Interlocked is used because the matching decrement runs in the finalizer, on the
            // finalizer thread.
            System.Threading.Interlocked.Increment(ref instances);
            Initalise7zip();
        }
        public Compression()
        {
            System.Threading.Interlocked.Increment(ref instances);
            Initalise7zip();
        }
        public void Initalise7zip()
        {
            String fLocalPath = Path.GetDirectoryName(Application.ExecutablePath);
            // The native library path is a static SevenZipSharp setting; it must be set before any
            // SevenZipExtractor or SevenZipCompressor is created, and 7z.dll is expected beside
            // the executable.
            SevenZipExtractor.SetLibraryPath(fLocalPath + "\\7z.dll");
        }
        /// <summary>
        /// Explorer Operations
        /// </summary>
        //Open a File in Explorer mode
        private void OpenArchiveDialog()
        {

                //Archive files filter
                this.dOpenFileDialog.Filter = "Archive Files(*.zip;*.rar;*.iso;*.7z,*.ace,*.tar,*.cab,*.img,*.gzip,*.gz,*.tgz)|*.ZIP;*.RAR;*.ISO;*.7Z;*.ACE;*.TAR;*.CAB;*.IMG;*.GZIP;*.GZ;*.TGZ";
                // Several files may be picked, but the callers read FileName, which gives only the
                // first selected file.
                this.dOpenFileDialog.Multiselect = true; 
                this.dOpenFileDialog.FileName = "";
                this.dOpenFileDialog.Title = "Open an Archive";

        }
        private void InitializeOpenFileDialog()
        {
                this.dOpenFileDialog.Filter = "All files (*.*)|*.*";
                this.dOpenFileDialog.FileName = "";
                this.dOpenFileDialog.Multiselect = true;
                this.dOpenFileDialog.Title = "Select Files to Compress"; 

        }
        /// <summary>
        /// Initalise Zip Save Dialog for Normal Archive Creation
        /// </summary>
        private void InitaliseZipSaveDialog()
        {
            this.dSaveFileDialog.Filter = "Zip File (*.zip)|*.zip";
            this.dSaveFileDialog.Title = "Save to Zip";
            this.dSaveFileDialog.FileName = "";
        }
        /// <summary>
        /// Initalise Zip Save Dialog for Normal Self Executing Archive Creation
        /// </summary>
        private void InitaliseSFXSaveDialog()
        {
            this.dSaveFileDialog.Filter = "Self Extracting Application (*.exe)|*.exe";
            this.dSaveFileDialog.Title = "Save to Self Extracting Archive";
            this.dSaveFileDialog.FileName = "";
        }
        /// Explore the contents of a Archive
        public int ExploreFile()
        {

            // Returns ProcessArchive's 1 on success, or 0 on cancel or failure.
            OpenArchiveDialog();
            DialogResult dOpenFile = dOpenFileDialog.ShowDialog();
            if (dOpenFile == DialogResult.OK)
            {

                string InFileName = System.IO.Path.GetFullPath(dOpenFileDialog.FileName);
                StreamedArchive = new StreamingArchive();
                StreamedArchive.ArchivePath = InFileName;
                return StreamedArchive.ProcessArchive(InFileName);
            }
            return 0;
        }
        /// Append Files to a Current Archive
        public int RefreshFile(string[] files)
        {
            // The append writes into the original archive at ArchivePath, not into the temp copy
            // the current extractor reads.
            string archivename = StreamedArchive.ArchivePath;
            StreamedArchive.Appendfiles(files, archivename);
            // Releases the old extractor before ProcessArchive overwrites the same temp copy it
            // was reading, then a new StreamingArchive re-reads the updated listing.
            StreamedArchive.extrator.Dispose();

            StreamingArchive arch = new StreamingArchive();

            int result = arch.ProcessArchive(archivename);
            StreamedArchive = arch;
            // Copies the new files into xrar as well, so the extracted temp view matches the
            // updated listing.
            AppendFilestoTemp(files);
            return result;
    
        }
        /// <summary>
        /// Explorer Operations Ends
        /// </summary>

        /// Open archive from the shell or noral mode
        public int onOpenFile(string[] args)
        {
            // args[0] is a verb and args[1] a path (for "a", the output name). Fewer than two
            // arguments or an unknown verb returns 0. Verbs other than "o" return 2, and "o"
            // returns ProcessArchive's 1 or 0.
            if (args.Length > 1)
            {
                if (args[0] == "o")
                {
                    StreamedArchive = new StreamingArchive();
                    return StreamedArchive.ProcessArchive(System.IO.Path.GetFullPath(args[1]));

                }
                if (args[0] == "e")
                {
                    if (dFolderDialog.ShowDialog() == DialogResult.OK)
                    {
                        ExtractZip(System.IO.Path.GetFullPath(args[1]), dFolderDialog.SelectedPath);
                        System.Diagnostics.Process.Start(dFolderDialog.SelectedPath);
                    }
                    return 2;
                }
                if (args[0] == "d")
                {

                    // Extracts beside the archive into a folder named after it, e.g.
                    // C:\data\pics.zip goes to C:\data\pics.
                    string dir = Path.GetDirectoryName(args[1]) + "\\" + Path.GetFileNameWithoutExtension(args[1]);
                    ExtractZip(System.IO.Path.GetFullPath(args[1]), dir);
                    System.Diagnostics.Process.Start(dir);


                    return 2;
                }
                if (args[0] == "c")
                {
                    // The whole argument array is passed on, so ArchiveFiles starts reading at
                    // index 1 to skip the verb.
                    ArchiveFiles(args);
                    return 2;
                }
                if (args[0] == "a")
                {

                    AutoArchiveFiles(args);
                    return 2;

                }
            }


            return 0;
        }

        /// Archive Files based on shell or normal entry
        public void ArchiveFiles(String[] selection)
        {

            Compressing forma = new Compressing();
            forma.Show();
            InitaliseZipSaveDialog();
            DialogResult dSaveFile = dSaveFileDialog.ShowDialog();
            if (dSaveFile == DialogResult.OK)
            {


                using (ZipFile zip = new ZipFile())
                {
                    zip.SaveProgress += forma.SaveProgress;
                    for (int i = 1; i < selection.Length; i++)
                    {
                        if (isDir(selection[i]))
                        {
                            // A directory keeps its own name as the top folder in the archive,
                            // while files land at the archive root ("").
                            zip.AddDirectory(selection[i],Path.GetFileName(selection[i]));
                        }
                        else
                        {
                            zip.AddFile(selection[i], "");
                        }

                    }
                    

                    zip.Save(dSaveFileDialog.FileName);
                }
                forma.Hide();
                MessageBox.Show("File Created");


            }
            forma.Dispose();
        }

        /// Automatic Archiving when the user selects the shell option
        public void AutoArchiveFiles(String[] selection)
        {

            Compressing forma = new Compressing();
            forma.Show();
            InitaliseZipSaveDialog();

                using (ZipFile zip = new ZipFile())
                {
                    zip.SaveProgress += forma.SaveProgress;
                    for (int i = 2; i < selection.Length; i++)
                    {
                        if (isDir(selection[i]))
                        {
                            zip.AddDirectory(selection[i], Path.GetFileName(selection[i]));
                        }
                        else
                        {
                            zip.AddFile(selection[i], "");
                        }

                    }


                    zip.Save(Path.GetDirectoryName(selection[2]) + "\\" + selection[1]);
                }
                forma.Hide();


            
        }
        

        public bool isDir(string path)
        {
            // File.GetAttributes throws if the path does not exist, so every shell item must
            // exist.
            FileAttributes attr = File.GetAttributes(path);

             if ((attr & FileAttributes.Directory) == FileAttributes.Directory)
                     return true;
                 else
                     return false;
        }
        /// Extract Files from an opened Archive to a Destination selected by user
        public void ExtractFiles(Int32[]selection)
        {

            DialogResult dSaveFile = dFolderDialog.ShowDialog();
            if (dSaveFile == DialogResult.OK)
            {

                StreamedArchive.extrator.ExtractFiles(dFolderDialog.SelectedPath, selection);
                System.Diagnostics.Process.Start(dFolderDialog.SelectedPath);

            }
        }
        /// Builds the temporary folder paths of the selected files
        public string[] GetfilestoTemp(string[] selection)
        {
            string[] temp = new string[selection.Length];
            for (int i = 0; i < selection.Length; i++)
            {

                temp[i] = (System.IO.Path.GetTempPath() + "xrar\\" + selection[i]);

            }
            return temp;

        }
        /// Copy added Files into the Temporary Folder
        public void AppendFilestoTemp(string[] files)
        {
            foreach (string file in files)
            {
                if (!System.IO.File.Exists(System.IO.Path.GetTempPath() + "xrar\\" + System.IO.Path.GetFileName(file)))
                {
                    // The read-only or other attributes are cleared on the source file itself,
                    // before the copy.
                    System.IO.File.SetAttributes(file, FileAttributes.Normal);
                    System.IO.File.Copy(file, System.IO.Path.GetTempPath() + "xrar\\" + System.IO.Path.GetFileName(file));
                }
            }
        }
        /// Extract Files from Archive to a Temporary Folder
        public void ExtractFilestoTemp()
        {
            if (System.IO.Directory.Exists(System.IO.Path.GetTempPath() + "xrar\\"))
            {
                System.IO.Directory.Delete(System.IO.Path.GetTempPath() + "xrar\\", true);
            }
            StreamedArchive.extrator.ExtractArchive(System.IO.Path.GetTempPath() + "xrar\\");
        }
        /// Extract Files from Archive to Another Directory
        public void ExtractFilestoDir(Int32[] selection, string Dir)
        {

            // Same as ExtractFiles but with a given destination, which is then opened in the
            // shell.
            StreamedArchive.extrator.ExtractFiles(Dir, selection);
            System.Diagnostics.Process.Start(Dir);
        }
        /// Open Single File
        public void OpenSingleFile(int index)
        {
            int[] indexarray = new int[] { index };
            string tempRoot = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
            if (!tempRoot.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                // The trailing separator keeps the prefix test from matching a sibling folder such
                // as ...\Temp2.
                tempRoot += System.IO.Path.DirectorySeparatorChar;
            }
            string target = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempRoot, StreamedArchive.extrator.ArchiveFileNames[index]));
            // An entry name such as ..\..\x.exe resolves outside the temp root, so the method
            // returns without extracting or starting anything.
            if (!target.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            StreamedArchive.extrator.ExtractFiles(System.IO.Path.GetTempPath(), index);
            System.Diagnostics.Process.Start(target);
        }
        
        /// Extract an Archive
        public Boolean ExtractZip(string filename, string extractpath)
        {
            SevenZipExtractor szze = new SevenZipExtractor(filename);
            if (!szze.Check())
            {
                try
                {
                    if (szze.ArchiveFileData != null)
                    {
                        szze = ProcessPassword(filename);
                        if (!szze.Check())
                        {
                            MessageBox.Show("No Password was Provided");
                            return false;
                        }
                        szze.ExtractArchive(extractpath);
                        return true;
                    }
                     
                }
                catch
                {
                    MessageBox.Show("File is not a valid format");
                    return false;
                }
            }
            else 
            {
                szze.ExtractArchive(extractpath);
                return true;
            }
            return false;
        }
        /// Prompt User for Password
        private SevenZipExtractor ProcessPassword(String filename)
        {
            SevenZipExtractor szze = new SevenZipExtractor(filename);
            string Password = Interaction.InputBox("Please Enter Password", "Password Protected", "");
            if (Password != "")
            {

                szze = new SevenZipExtractor(filename, Password);

            }
            while (!szze.Check() && Password != "")
            {
                Password = Interaction.InputBox("Wrong Password", "Please Re-Enter Password", "");
                if (Password != "")
                {
                    szze = new SevenZipExtractor(filename, Password);
                }

            }
            return szze;
        }
        public void CheckDirectory(string path)
        {
            // Takes the parent folder of a file path, e.g. C:\out\a\b.txt makes sure C:\out\a
            // exists.
            string p = System.IO.Path.GetDirectoryName(path);

            if (!System.IO.Directory.Exists(p))
            {
                System.IO.Directory.CreateDirectory(p);
            }


        }
        /// <summary>
        /// Uses only the first picked archive, and opens the destination folder only when
        /// ExtractZip reports success.
        /// </summary>
        public void ExtractFile()
        {
            OpenArchiveDialog();
            DialogResult dOpenFile = dOpenFileDialog.ShowDialog();
            if (dOpenFile == DialogResult.OK)
            {
                DialogResult dSaveFile = dFolderDialog.ShowDialog();

                if (dSaveFile == DialogResult.OK)
                {
                    string InFileName = System.IO.Path.GetFullPath(dOpenFileDialog.FileName);
                    if (ExtractZip(InFileName,dFolderDialog.SelectedPath))
                        System.Diagnostics.Process.Start(dFolderDialog.SelectedPath);
                   

                }
            }
        }
        /// <summary>
        /// Files are added flat at the archive root.
        /// </summary>
        public void CreateArchive(CheckBox cbpass, CheckBox cbENC, TextBox pass)
        {

            InitializeOpenFileDialog();
            DialogResult dOpenFile = dOpenFileDialog.ShowDialog();
            if (dOpenFile == DialogResult.OK)
            {


                InitaliseZipSaveDialog();
                dOpenFile = dSaveFileDialog.ShowDialog();
                if (dOpenFile == DialogResult.OK)
                {
                    ZipFile zip = new ZipFile();
                    // A password is applied only when the box is checked and the text is
                    // non-empty; AES-256 is chosen only together with a password, otherwise
                    // DotNetZip's default password encryption applies.
                    if (cbpass.Checked && pass.Text != "")
                    {
                        zip.Password = pass.Text;
                        if (cbENC.Checked)
                        {
                            zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                        }


                    }
                    for (int i = 0; i < dOpenFileDialog.FileNames.Length; i++)
                    {
                        string file = dOpenFileDialog.FileNames[i];
                        zip.AddFile(file, "");
                    }
                    zip.Save(dSaveFileDialog.FileName);
                    zip.Dispose();
                    MessageBox.Show("File Created");

                }
            }
        }
        /// <summary>
        /// Builds a console-flavored DotNetZip self-extractor with no password; the files it
        /// unpacks are removed after it runs.
        /// </summary>
        public void CreateSFX()
        {
            InitializeOpenFileDialog();
            DialogResult dOpenFile = dOpenFileDialog.ShowDialog();
            if (dOpenFile == DialogResult.OK)
            {
                InitaliseSFXSaveDialog();
                dOpenFile = dSaveFileDialog.ShowDialog();
                if (dOpenFile == DialogResult.OK)
                {
                    ZipFile zip = new ZipFile();
                    for (int i = 0; i < dOpenFileDialog.FileNames.Length; i++)
                    {
                        string file = dOpenFileDialog.FileNames[i];
                        zip.AddFile(file, "");
                    }
                    SelfExtractorSaveOptions options = new SelfExtractorSaveOptions();
                    options.RemoveUnpackedFilesAfterExecute = true;


                    options.Flavor = SelfExtractorFlavor.ConsoleApplication;


                    zip.SaveSelfExtractor(dSaveFileDialog.FileName, options);
                    zip.Dispose();
                    MessageBox.Show("File Created");

                }
            }
        }
        //Garbage Collections: the last instance deletes the shared temporary folder
        ~Compression()
        {
            // Only the finalizer that takes the counter to zero deletes xrar; when it runs depends
            // on the garbage collector.
            if (System.Threading.Interlocked.Decrement(ref instances) == 0 && System.IO.Directory.Exists(System.IO.Path.GetTempPath() + "xrar\\"))
            {
                try
                {
                    System.IO.Directory.Delete(System.IO.Path.GetTempPath() + "xrar\\", true);
                }
                catch
                {
                    // a file still in use stays; a finalizer must not throw
                }
            }
        }
        /// Streamed Archive Class; used for storing and holding files
        public class StreamingArchive
        {
            /// <summary>
            /// Set by ProcessArchive; Filenames, FileSizes, UncompressedSize and CompressedSize are
            /// filled together by SetExternalValues.
            /// </summary>
            public String ArchivePath;
            public String[] Filenames;
            public UInt64[] FileSizes;
            public UInt64 UncompressedSize;
            public Int64 CompressedSize;
            /// <summary>
            /// Stays open after ProcessArchive and is read directly by the outer class's extract
            /// methods.
            /// </summary>
            public SevenZipExtractor extrator;
            private string tempfile;
            /// Adds files to an existing Archive
            public void Appendfiles(string[] files, string archivename)
            {
                SevenZipCompressor compressor = new SevenZipCompressor();
                // The lowercased extension picks the format: ".7z" gives SevenZip, ".tar" gives
                // Tar, and any other extension, including .rar or .iso, gives Zip.
                string format = Path.GetExtension(archivename).ToLower();
                compressor.ArchiveFormat = format == ".7z" ? OutArchiveFormat.SevenZip : format == ".tar" ? OutArchiveFormat.Tar : OutArchiveFormat.Zip;
                // Append mode adds the files to the existing archive at archivename instead of
                // replacing it.
                compressor.CompressionMode = CompressionMode.Append;
                compressor.CompressFiles(archivename, files);
            }

            /// Open an Archive and read its contents
            public int ProcessArchive(string filename)
            {
                ArchivePath = filename;
                if (!Directory.Exists(Path.GetTempPath() + "xraro\\"))
                {
                    Directory.CreateDirectory(Path.GetTempPath() + "xraro\\");
                    
                }
                // The copy is overwritten each time; archives with the same file name from
                // different folders share one temp copy.
                System.IO.File.Copy(filename, System.IO.Path.GetTempPath() + "xraro\\" + System.IO.Path.GetFileName(filename),true);
                string tempfilename = System.IO.Path.GetTempPath() + "xraro\\" + System.IO.Path.GetFileName(filename);

                extrator = new SevenZipExtractor(tempfilename);

                if (!extrator.Check())
                {
                    try
                    {
                        // A readable ArchiveFileData despite a failed Check is taken to mean a
                        // password is needed; a throw while reading it lands in the catch.
                        if (extrator.ArchiveFileData != null)
                        {
                            extrator = ProcessPasswordArchive(tempfilename);
                            if (!extrator.Check())
                            {
                                MessageBox.Show("No Password was Provided");
                                return 0;
                            }
                            process();
                            return 1;
                        }

                    }
                    catch
                    {
                        MessageBox.Show("File is not a valid format");
                        return 0;
                    }
                }
                else
                {
                    process();
                    return 1;
                }
                return 0;

            }
            private void process()
            {
                  multisortelements();
               
            }
            /// Uses Multi-Threading to get file information from Archive
            private void multisortelements()
            {
                // The range partitioner splits [0, FilesCount) into chunks for Parallel.ForEach.
                // Each index is written by one thread only, so the arrays need no lock, but the
                // running total does because a ulong += is not atomic. Entry sizes 10, 20 and 30
                // give uncompsize 60.
                string[] Files;
                UInt64 uncompsize = 0;
                UInt64[] size;
                object sizeLock = new object();
                var rangePartitioner = Partitioner.Create(0, (int)extrator.FilesCount);
                Files = new string[extrator.FilesCount];
                size = new UInt64[extrator.FilesCount];
                
                
                //sort all files
                    Parallel.ForEach(rangePartitioner, (range, loopState) =>
                    {
                        for (int i = range.Item1; i < range.Item2; i++)
                        {
                            Files[i]= extrator.ArchiveFileNames[i];
                            size[i] = extrator.ArchiveFileData[i].Size;
                            lock (sizeLock)
                            {
                                uncompsize += extrator.ArchiveFileData[i].Size;
                            }
                        }

                    });
                   // The results are published only after Parallel.ForEach returns, that is after
                   // every range is done.
                   SetExternalValues(Files, size, uncompsize, extrator.PackedSize);
                    
            }
            //Get file Sizes
            private void singlesortelement()
            {
                string[] Files = new string[extrator.FilesCount];
                UInt64[] size = new UInt64[extrator.FilesCount];
                UInt64 uncompsize = 0;
                for (int i = 0; i < extrator.FilesCount; i++)
                {
                    Files[i] = extrator.ArchiveFileNames[i];
                    size[i] = extrator.ArchiveFileData[i].Size;
                    uncompsize += extrator.ArchiveFileData[i].Size;

                }
                SetExternalValues(Files, size, uncompsize, extrator.PackedSize);
            }
            /// Set globally accessible values
            private void SetExternalValues(String[] filenames, UInt64[] filesizes, UInt64 uncompressed, Int64 compressed)
            {
                Filenames = filenames;
                FileSizes = filesizes;
                UncompressedSize = uncompressed;
                CompressedSize = compressed;
            }
            /// Prompts the user for password if password-protected
            private SevenZipExtractor ProcessPasswordArchive(string filename)
            {
                SevenZipExtractor szze = new SevenZipExtractor(filename);
                string Password = Interaction.InputBox("Please Enter Password", "Password Protected", "");
                if (Password != "")
                {

                    szze = new SevenZipExtractor(filename, Password);

                }
                while (!szze.Check() && Password != "")
                {
                    Password = Interaction.InputBox("Wrong Password", "Please Re-Enter Password", "");
                    if (Password != "")
                    {
                        szze = new SevenZipExtractor(filename, Password);
                    }

                }
                return szze;
            }
        }

    }
}
