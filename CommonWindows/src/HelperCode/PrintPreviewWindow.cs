using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Xps.Packaging;

namespace CommonWindows.HelperCode
{
    /// <summary>
    /// Shows an XPS file in a document viewer. The file is closed with the window, so the caller
    /// can delete it once ShowDialog returns.
    /// </summary>
    public class PrintPreviewWindow : Window
    {
        private readonly XpsDocument _xpsDocument;

        public PrintPreviewWindow(string xpsFilePath)
        {
            Title = "Print Preview";
            Width = 800;
            Height = 900;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            _xpsDocument = new XpsDocument(xpsFilePath, FileAccess.Read);
            Content = new DocumentViewer { Document = _xpsDocument.GetFixedDocumentSequence() };
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _xpsDocument.Close();
        }
    }
}
