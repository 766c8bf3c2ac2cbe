/*
 * Wraps file and folder dialogs and file system checks used to pick what to sign and where to save
 * it. Each dialog method returns the chosen path, or null when the user cancels; the folder
 * helpers return null when the folder does not exist.
 */
using Microsoft.Win32;
using System.IO;
using System.Linq;
using WindowsForm = System.Windows.Forms;
using System.Collections.Generic;

namespace Elrelia.Signer.Presentation.Infraestructure.Services
{
    public class FileExplorerService : IFileExplorerService
    {
        public string SelectFile()
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            bool? result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, and only true means the user confirmed a file.
            if (result != null && (bool)result && openFileDialog.CheckFileExists)
            {
                return openFileDialog.FileName;
            }

            return null;
        }

        public string SelectDestination()
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.AddExtension = true;
            // With AddExtension on, a name typed without an extension gets .pdf appended, so
            // contract becomes contract.pdf.
            saveFileDialog.DefaultExt = "pdf";

            bool? result = saveFileDialog.ShowDialog();
            if (result != null && (bool)result)
            {
                return saveFileDialog.FileName;
            }

            return null;
        }

        public string SelectDirectory()
        {
            // The Windows Forms dialog is disposed when the block ends, on both the OK and cancel
            // paths.
            using (WindowsForm.FolderBrowserDialog dialog = new WindowsForm.FolderBrowserDialog())
            {
                WindowsForm.DialogResult result = dialog.ShowDialog();
                if (result == WindowsForm.DialogResult.OK)
                {
                    return dialog.SelectedPath;
                }
                return null;
            }
        }

        public bool ExistFile(string path)
        {
            return File.Exists(path);
        }

        public bool ExistDirectory(string path)
        {
            return Directory.Exists(path);
        }

        public List<string> GetFilesFromDirectory(string path)
        {
            // A missing folder gives null, while an existing empty folder gives an empty list, so
            // callers must tell them apart.
            if (!this.ExistDirectory(path))
                return null;

            return new List<string>(Directory.GetFiles(path));
        }

        public string GetPdfFileDirectory(string path)
        {
            if (!this.ExistDirectory(path))
                return null;

            var directory = new DirectoryInfo(path);
            // The extension test is case-sensitive, so a file named a.PDF is not picked; with
            // several PDFs the first one enumerated wins.
            return directory.EnumerateFiles()
                .Where(f => f.Extension == ".pdf")
                .Select(f => f.FullName)
                .FirstOrDefault();            
        }

        public bool IsPdf(string path)
        {
            // Unlike the folder search, the extension is lower-cased first, so an existing a.PDF
            // counts as a PDF.
            return this.ExistFile(path)
                && System.IO.Path.GetExtension(path).ToLower() == ".pdf";
        }

        public string SelectImage() {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Image files (*.jpg, *.jpeg, *.jpe, *.jfif, *.png) | *.jpg; *.jpeg; *.jpe; *.jfif; *.png";
            bool? result = openFileDialog.ShowDialog();
            if (result != null && (bool)result && openFileDialog.CheckFileExists)
            {
                return openFileDialog.FileName;
            }

            return null;
        }
        
    }
}
