using System.Windows.Forms;
using Ionic.Zip;
namespace Packer
{
    /// Progress window shown while a zip is saved from the shell
    public class Compressing : Form
    {
        private ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill };
        public Compressing()
        {
            Text = "Compressing";
            ClientSize = new System.Drawing.Size(300, 30);
            Controls.Add(bar);
        }
        /// Moves the bar by the entries saved; Save runs on this thread, so the window is painted here
        public void SaveProgress(object sender, SaveProgressEventArgs e)
        {
            if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
            {
                bar.Maximum = e.EntriesTotal;
                bar.Value = e.EntriesSaved;
                Refresh();
            }
        }
    }
}
