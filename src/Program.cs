using System;
using System.Windows.Forms;
namespace Packer
{
    static class Program
    {
        /// Runs a shell verb, or opens the main window (on the archive given with "o")
        [STAThread]
        static void Main(string[] args)
        {
            MainWindow window = new MainWindow();
            int result = window.compression.onOpenFile(args);
            if (result == 2)
                return;
            if (result == 1)
                window.ShowArchive();
            Application.Run(window);
        }
    }
}
