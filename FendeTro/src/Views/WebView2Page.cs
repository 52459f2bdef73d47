using Microsoft.UI.Xaml.Controls;

namespace FendeTro.Views;

/// <summary>The view of one portal: a WebView2 filling the page area.</summary>
public sealed class WebView2Page : UserControl, IDisposable
{
    public WebView2 BrowserControl { get; } = new();

    public WebView2Page()
    {
        Content = BrowserControl;
    }

    /// <summary>Closes the browser control and its page; the view cannot be used again.</summary>
    public void Dispose() => BrowserControl.Close();
}
