/*
 * Builds the archive browser: a toolbar whose buttons each hand one job to the shared Compression
 * object, a details list of the open archive's entries, and a status line of totals. The Password
 * and AES-256 boxes and the password text are read only by Create. Open counts as successful only
 * when ExploreFile returns 1, and the archive is then extracted to temp before the list is filled,
 * so that drags out of the list have real files to point to. Files dropped onto the list are
 * appended through RefreshFile, and the list is then redrawn from StreamedArchive.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
namespace Packer
{
    /// Main window: the open archive's entries, and a button for each job
    public class MainWindow : Form
    {
        /// <summary>
        /// Public so that Program can run a command-line verb on this object before the window is
        /// shown.
        /// </summary>
        public Compression compression = new Compression(new OpenFileDialog(), new SaveFileDialog(), new FolderBrowserDialog());
        private ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        private Label status = new Label { Dock = DockStyle.Bottom };
        private CheckBox cbPassword = new CheckBox { Text = "Password" };
        private CheckBox cbAES = new CheckBox { Text = "AES-256" };
        private TextBox password = new TextBox { UseSystemPasswordChar = true };
        public MainWindow()
        {
            Text = "Packer";
            Width = 800;
            list.Columns.Add("Name", 500);
            list.Columns.Add("Size", 150);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            AddButton(bar, "Open", delegate { if (compression.ExploreFile() == 1) ShowArchive(); });
            AddButton(bar, "Extract", delegate { compression.ExtractFile(); });
            AddButton(bar, "Extract Selected", delegate { compression.ExtractFiles(SelectedIndices()); });
            // Writes the selected entries into the folder that holds the archive file, taken from
            // StreamedArchive.ArchivePath.
            AddButton(bar, "Extract Here", delegate { compression.ExtractFilestoDir(SelectedIndices(), Path.GetDirectoryName(compression.StreamedArchive.ArchivePath)); });
            AddButton(bar, "Create", delegate { compression.CreateArchive(cbPassword, cbAES, password); });
            AddButton(bar, "Create SFX", delegate { compression.CreateSFX(); });
            bar.Controls.AddRange(new Control[] { cbPassword, cbAES, password });
            // Every drag is offered as a copy, but drops only reach the list once ListArchive has
            // set AllowDrop.
            list.DragEnter += (s, e) => e.Effect = DragDropEffects.Copy;
            list.DragDrop += (s, e) => { compression.RefreshFile((string[])e.Data.GetData(DataFormats.FileDrop)); ListArchive(); };
            // The list index is passed straight on as the archive index; this works because rows
            // are added in Filenames order.
            list.DoubleClick += (s, e) => compression.OpenSingleFile(list.SelectedIndices[0]);
            // Dragging out offers the temp copies of the selected entries, looked up by the names
            // in the first column.
            list.ItemDrag += (s, e) => list.DoDragDrop(new DataObject(DataFormats.FileDrop,
                compression.GetfilestoTemp(list.SelectedItems.Cast<ListViewItem>().Select(i => i.Text).ToArray())), DragDropEffects.Copy);
            Controls.AddRange(new Control[] { list, bar, status });
        }
        private static void AddButton(FlowLayoutPanel bar, string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            bar.Controls.Add(button);
        }
        private int[] SelectedIndices()
        {
            // Copies the selected row indices into a plain array for the Extract Selected and
            // Extract Here calls.
            return list.SelectedIndices.Cast<int>().ToArray();
        }
        /// Extracts the opened archive to the temp folder for dragging, then lists it
        public void ShowArchive()
        {
            compression.ExtractFilestoTemp();
            ListArchive();
        }
        private void ListArchive()
        {
            Compression.StreamingArchive archive = compression.StreamedArchive;
            list.Items.Clear();
            // Filenames and FileSizes are read at the same index, so each row pairs a name with
            // its own size.
            for (int i = 0; i < archive.Filenames.Length; i++)
                list.Items.Add(new ListViewItem(new[] { archive.Filenames[i], archive.FileSizes[i].ToString() }));
            // With entries of 5 and 9 bytes, this reads "2 files, 14 bytes unpacked, " followed by
            // the archive file's own length.
            status.Text = archive.Filenames.Length + " files, " + archive.UncompressedSize + " bytes unpacked, " + archive.CompressedSize + " bytes packed";
            list.AllowDrop = true;
        }
    }
}
