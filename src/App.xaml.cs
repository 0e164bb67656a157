/*
 * Application startup. It installs logging for unhandled exceptions and derives the brand brushes.
 * A per-brand named mutex allows only one instance: a later launch sets a named auto-reset event
 * and shuts down, while the first instance waits on that event on a background thread and brings a
 * visible window to the front. If the WebView2 runtime is missing, only a notice window is shown.
 * Otherwise the server dialog runs when no server is chosen yet, and then the main window opens.
 * The shutdown mode is switched around the dialog so that closing it alone does not end the
 * program.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Galvotec.Masaustu;

public partial class App : Application
{
    Mutex? tekOrnek;
    EventWaitHandle? gosterSinyali;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Exceptions on the UI thread are logged and marked handled, so the program keeps running
        // after the warning.
        DispatcherUnhandledException += (_, a) =>
        {
            Gunluk.Yaz(a.Exception);
            a.Handled = true;
            MessageBox.Show("Beklenmeyen bir hata oluştu. Uygulama çalışmaya devam ediyor; sorun sürerse kapatıp yeniden açın.",
                Marka.Gecerli.Ad, MessageBoxButton.OK, MessageBoxImage.Warning);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) => Gunluk.Yaz(a.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, a) => { Gunluk.Yaz(a.Exception); a.SetObserved(); };

        var marka = Marka.Gecerli;
        RenkleriUygula(marka.Renk);

        var mutexAdi = "Local\\GALVOTEC." + marka.Kimlik + ".TekOrnek";
        var sinyalAdi = "Local\\GALVOTEC." + marka.Kimlik + ".OneGetir";

        // The mutex is requested as initially owned; ilk is false when another instance already
        // created it.
        tekOrnek = new Mutex(true, mutexAdi, out bool ilk);
        if (!ilk)
        {
            // Zaten çalışan örneğe öne gelmesi için sinyal ver.
            try
            {
                Yerel.AllowSetForegroundWindow(-1);
                using var sinyal = EventWaitHandle.OpenExisting(sinyalAdi);
                sinyal.Set();
            }
            catch { }
            Shutdown();
            return;
        }

        gosterSinyali = new EventWaitHandle(false, EventResetMode.AutoReset, sinyalAdi);
        // A background thread, so it does not keep the process alive on exit.
        new Thread(SinyalBekle) { IsBackground = true, Name = "OneGetirSinyali" }.Start();

        if (!WebView2Var())
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var pencereYok = new WebView2YokPenceresi();
            MainWindow = pencereYok;
            pencereYok.Show();
            return;
        }

        var ayar = Ayarlar.Yukle();
        if (!ayar.SunucuSecildi)
        {
            // The dialog is the only window yet; closing it must not end the program.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var baglanti = new BaglantiPenceresi(ayar, ilkAcilis: true);
            if (baglanti.ShowDialog() != true)
            {
                Shutdown();
                return;
            }
        }

        var pencere = new AnaPencere(ayar);
        MainWindow = pencere;
        // Set only after MainWindow is assigned, so from now on closing the main window ends the
        // program.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        pencere.Show();
    }

    static bool WebView2Var()
    {
        // An empty version string or any exception counts as the runtime being unavailable.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    void SinyalBekle()
    {
        // Auto-reset means each Set wakes one wait; the window is then chosen on the UI thread.
        while (gosterSinyali!.WaitOne())
            Dispatcher.BeginInvoke(() =>
            {
                // Picks the last visible window that is not a Bildirim, and falls back to
                // MainWindow.
                var p = Windows.OfType<Window>()
                    .LastOrDefault(p => p.IsVisible && p is not Bildirim)
                    ?? MainWindow;
                if (p is not null)
                    Yerel.OneGetir(p);
            });
    }

    /// <summary>
    /// Uygulama kaynaklarındaki renkleri marka renginden türetir: ana renk, koyu tonu ve saydam yumuşak tonu.
    /// </summary>
    void RenkleriUygula(Color renk)
    {
        // Linear mix of each channel: red 200 moved 0.14 toward black gives 200 - 28 = 172.
        Color Karistir(Color a, Color b, double oran) => Color.FromRgb(
            (byte)(a.R + (b.R - a.R) * oran),
            (byte)(a.G + (b.G - a.G) * oran),
            (byte)(a.B + (b.B - a.B) * oran));

        Resources["AnaRenk"]        = Dondur(new SolidColorBrush(renk));
        Resources["AnaRenkKoyu"]    = Dondur(new SolidColorBrush(Karistir(renk, Colors.Black, 0.14)));
        // The same colour with alpha 20 out of 255.
        Resources["AnaRenkYumusak"] = Dondur(new SolidColorBrush(Color.FromArgb(20, renk.R, renk.G, renk.B)));
    }

    static SolidColorBrush Dondur(SolidColorBrush f) { f.Freeze(); return f; }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws when this process does not own the mutex, as in an instance that
        // found another already running.
        try { tekOrnek?.ReleaseMutex(); }
        catch { }
        tekOrnek?.Dispose();
        base.OnExit(e);
    }
}
