using System;
using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Galvotec.Masaustu;

/// <summary>
/// Ana görünüm ve her açılır pencere için ortak WebView2 hazırlığı: yeni pencere istekleri ve indirmeler.
/// </summary>
internal static class Tarayici
{
    /// <param name="koken">Read on every request, because the server can change while the program runs.</param>
    public static void Hazirla(CoreWebView2 c, CoreWebView2Environment ortam, Window anaPencere, Func<string> koken)
    {
        c.NewWindowRequested += async (_, e) =>
        {
            // Another site opens in the default browser rather than in a window of the program.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                && !string.Equals(SunucuAdresi.Duzenle(e.Uri), koken(), StringComparison.OrdinalIgnoreCase))
            {
                Yerel.Ac(e.Uri);
                e.Handled = true;
                return;
            }

            // Same origin, about:blank and blob: stay in the program's profile, in a window of its own.
            var erteleme = e.GetDeferral();
            try
            {
                var alt = new AltPencere(ortam, anaPencere, koken, e.WindowFeatures);
                alt.Show();
                await alt.HazirlaAsync();
                e.NewWindow = alt.Cekirdek;
                e.Handled = true;
            }
            finally
            {
                erteleme.Complete();
            }
        };

        c.DownloadStarting += (_, e) =>
        {
            // Handled hides WebView2's own download box; the notice below takes its place.
            e.Handled = true;
            var indirme = e.DownloadOperation;
            indirme.StateChanged += (_, _) =>
            {
                var ad = Path.GetFileName(indirme.ResultFilePath);
                if (indirme.State == CoreWebView2DownloadState.Completed)
                    Bildirim.Goster(anaPencere, "İndirme tamamlandı", ad, indirme.ResultFilePath);
                else if (indirme.State == CoreWebView2DownloadState.Interrupted)
                    Bildirim.Goster(anaPencere, "İndirme başarısız", ad, null);
            };
        };
    }
}
