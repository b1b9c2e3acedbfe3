/*
 * Writes a FixedDocument to a temporary XPS file, shows it in a modal PrintPreviewWindow owned by
 * the given window, and deletes the file after the preview closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Xps.Packaging;
using System.Printing;
using System.IO;

namespace CommonWindows.HelperCode
{
    public static class PrintHelper
    {
        public static void PrintPreview(Window owner, FixedDocument fDoc)
        {
            // GetTempFileName creates an empty file, so it is removed to let XpsDocument create
            // the package at that path.
            var tempXpsFilePath = Path.GetTempFileName();
            if (File.Exists(tempXpsFilePath))
            {
                File.Delete(tempXpsFilePath);
            }
            foreach (var page in fDoc.Pages)
            {
                // needed to assure we know their sizes do not need myScrollViewer.UpdateLayout();
                page.UpdateLayout();
            }

            // needed to call GetFixedDocumentSequence()
            var xpsDoc = new XpsDocument(tempXpsFilePath, System.IO.FileAccess.ReadWrite);

            var xw = XpsDocument.CreateXpsDocumentWriter(xpsDoc);

            xw.Write(fDoc);

            xpsDoc.GetFixedDocumentSequence();
            // The package is closed before its path goes to the preview window.
            xpsDoc.Close();

            var previewWindow = new PrintPreviewWindow(tempXpsFilePath)
            {
                Owner = owner
            };

            previewWindow.ShowDialog();

            // ShowDialog blocks until the preview closes, so the file is deleted only afterwards;
            // a failed delete is ignored and leaves the file in the temp folder.
            try
            {
                File.Delete(tempXpsFilePath);
            }
            catch (Exception)
            {

            }
        }
    }
}
