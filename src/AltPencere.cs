/*
 * A secondary browser window, owned by and centered on the main window, whose size comes from the
 * requested window features. After constructing it, the caller must await HazirlaAsync; that
 * method creates the core in the shared environment and passes it, with the main window and the
 * origin supplier, to Tarayici.Hazirla. Until that finishes, Cekirdek is null. Afterwards, the
 * core's title changes set the window title and its close requests close the window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using W = System.Windows.Controls;


namespace Galvotec.Masaustu;

/// <summary>
/// WebView isteği yeni pencere gerektirdiğinde açılan ikinci pencere.
/// </summary>
internal sealed class AltPencere : Window
{
    readonly WebView2 web = new() { DefaultBackgroundColor = System.Drawing.Color.White };
    readonly CoreWebView2Environment ortam;
    readonly Window anaPencere;
    /// <summary>
    /// Kept as a function so the current origin is read at each call instead of being fixed at
    /// construction.
    /// </summary>
    readonly Func<string> koken;

    public CoreWebView2? Cekirdek => web.CoreWebView2;

    public AltPencere(CoreWebView2Environment ortam, Window anaPencere, Func<string> koken,
        CoreWebView2WindowFeatures? ozellik)
    {
        this.ortam = ortam;
        this.anaPencere = anaPencere;
        this.koken = koken;

        Title     = Marka.Gecerli.Ad;
        Icon      = Marka.Ikon(32);
        Content   = web;

        // With no requested size, or a requested size of 200 or less, a default is used: a request
        // 150 wide gives 960, and one 1200 wide gives 1200.
        Width  = ozellik?.HasSize == true && ozellik.Width  > 200 ? ozellik.Width  : 960;
        Height = ozellik?.HasSize == true && ozellik.Height > 200 ? ozellik.Height : 760;

        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = anaPencere;
        ShowInTaskbar = true;

        // Ctrl+P yazdırma, Ctrl+W pencereyi kapat.
        PreviewKeyDown += (_, e) =>
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (Keyboard.Modifiers == ModifierKeys.Control && k == Key.P && web.CoreWebView2 is { } c)
            {
                c.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
                e.Handled = true;
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && k == Key.W)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    public async Task HazirlaAsync()
    {
        await web.EnsureCoreWebView2Async(ortam);

        var c = web.CoreWebView2!;
        Tarayici.Hazirla(c, ortam, anaPencere, koken);

        c.DocumentTitleChanged += (_, _) =>
        {
            // A page title of "Rapor" becomes "Rapor – " plus the brand name; blank, blob: and
            // about:blank titles show the brand name alone.
            Title = string.IsNullOrWhiteSpace(c.DocumentTitle) || c.DocumentTitle.StartsWith("blob:") || c.DocumentTitle == "about:blank"
                ? Marka.Gecerli.Ad
                : c.DocumentTitle + " – " + Marka.Gecerli.Ad;
        };
        c.WindowCloseRequested += (_, _) => Close();
    }
}
