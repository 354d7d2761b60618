using System;
using System.IO;
using System.Windows;

namespace PrinoNex;

/// <summary>
/// Shows a PDF file in WebView2. The caller owns the file and may delete it once the window
/// closes.
/// </summary>
public partial class PdfPreviewWindow : Window
{
    private readonly string _pdfPath;

    public PdfPreviewWindow(string pdfPath, string? title = null)
    {
        InitializeComponent();
        _pdfPath = pdfPath;
        Title = string.IsNullOrWhiteSpace(title) ? "Podgląd PDF — " + Path.GetFileName(pdfPath) : title;
        Loaded += PdfPreviewWindow_Loaded;
        // The browser lets go of the file when the window closes, so the caller can delete it.
        Closed += (_, _) => pdfViewer.Dispose();
    }

    private async void PdfPreviewWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 stays null until this initialisation finishes, so navigation waits for it.
            await pdfViewer.EnsureCoreWebView2Async();
            pdfViewer.CoreWebView2.Navigate(new Uri(Path.GetFullPath(_pdfPath)).AbsoluteUri);
        }
        catch (Exception ex)
        {
            pdfViewer.Visibility = Visibility.Collapsed;
            txtError.Text = "Nie udało się wyświetlić pliku PDF.\n\n" + _pdfPath + "\n\n" + ex.Message;
            txtError.Visibility = Visibility.Visible;
        }
    }
}
