/*
 * The main window restores its saved geometry, creates a WebView2 environment whose user data
 * lives under the brand data folder, and then probes the server origin. If the probe succeeds it
 * navigates to the origin's root; if it fails it renders an HTML error template. The error page
 * sends web messages back to retry or to open the server dialog. Numbered attempts let a newer
 * probe make older results stale. Keyboard shortcuts and added system menu commands call the same
 * handlers. On closing, the zoom level and the window geometry, including the maximized and
 * full-screen state, are written to settings and saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;


namespace Galvotec.Masaustu;

public partial class AnaPencere : Window
{
    // Sistem menüsüne eklenen komutlar; WM_SYSCOMMAND'in alt 4 biti sisteme ayrıldığından 16'nın katı.
    const int KomutSunucu = 16, KomutTamEkran = 32, KomutHakkinda = 48;
    const int WM_SYSCOMMAND = 0x0112;

    readonly Ayarlar ayar;
    private readonly Marka marka = Marka.Gecerli;
    /// <summary>
    /// The current server origin. The browser setup receives it through a lambda, so it sees the
    /// value after a redirect or a server change reassigns it.
    /// </summary>
    string koken;
    CoreWebView2Environment? ortam;
    bool hataSayfasinda;       // hata ekranı gösteriliyor
    bool deneniyor;            // aynı anda iki deneme olmasın (otomatik + düğme)
    int sonDeneme;             // a server change starts a newer attempt; older results are dropped
    bool pencereTamEkranda;    // bizim F11 toggle'ı
    bool secimAcik;            // Ctrl+Shift+S art arda basılınca üst üste pencere açılmasın
    // F11 girerken kaydedilen durum, çıkarken geri yüklenir.
    WindowState tamEkranOncesi = WindowState.Normal;

    public AnaPencere(Ayarlar ayar)
    {
        this.ayar = ayar;
        // If the saved address does not normalize, the brand's central address is used; the
        // null-forgiving operator asserts that this one does normalize.
        koken = SunucuAdresi.Duzenle(ayar.Adres) ?? SunucuAdresi.Duzenle(Marka.Gecerli.MerkezAdresi)!;
        InitializeComponent();

        Title = marka.Ad;
        Icon = Marka.Ikon(32);

        // Geometry is set before the window is shown, so it first appears at the restored place.
        KonumuGeriYukle();

        // SourceInitialized is the first point where the window handle exists, and both the system
        // menu entries and the message hook need that handle.
        SourceInitialized += (_, _) =>
        {
            Yerel.SistemMenusuneEkle(this,
                (0, null),
                (KomutSunucu,    "Sunucuyu değiştir…\tCtrl+Shift+S"),
                (KomutTamEkran,  "Tam ekran\tF11"),
                (KomutHakkinda,  marka.Ad + " hakkında")
            );
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(PencereIletisi);
        };

        Loaded += async (_, _) => await BaslatAsync();

        PreviewKeyDown += TusaBasildi;
        Closing += (_, _) => KonumuKaydet();
    }

    async Task BaslatAsync()
    {
        try
        {
            var options = new CoreWebView2EnvironmentOptions { Language = "tr-TR" };
            // A null browser folder selects the installed runtime. Web data goes into a WebView2
            // subfolder of the brand data folder.
            ortam = await CoreWebView2Environment.CreateAsync(null, Path.Combine(marka.VeriKlasoru, "WebView2"), options);
            await web.EnsureCoreWebView2Async(ortam);
        }
        catch (Exception ex)
        {
            // The HResult is printed as eight hex digits; for example, -1 prints as 0xFFFFFFFF.
            MessageBox.Show(this,
                $"{marka.Ad} başlatılamadı: tarayıcı bileşeni (WebView2) açılamadı.\n\n" +
                $"Uygulamayı kapatıp yeniden açmayı deneyin. Sorun sürerse bilgisayarı yeniden başlatın.\n\n" +
                $"Hata kodu: 0x{ex.HResult:X8}", marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            // This is the main window, so closing it ends the application under the shutdown mode
            // that App sets.
            Close();
            return;
        }

        var c = web.CoreWebView2;
        Tarayici.Hazirla(c, ortam, this, () => koken);

        c.NavigationCompleted += GezintiBitti;
        c.WebMessageReceived += MesajGeldi;

        // The saved zoom is clamped before use. The change handler also copies into settings any
        // zoom changes that do not go through YakinlikAyarla.
        web.ZoomFactor = Sinirla(ayar.Yakinlik);
        web.ZoomFactorChanged += (_, _) => { ayar.Yakinlik = web.ZoomFactor; };

        await SunucuyaGitAsync();
    }

    /// <summary>Sunucuyu dener; ulaşılırsa ana sayfaya gider, ulaşılamazsa hata sayfasını gösterir.</summary>
    async Task SunucuyaGitAsync()
    {
        if (web.CoreWebView2 is null) return;
        // Each call takes the next number and keeps it. If attempt 1 is still waiting on the old
        // server when a server change starts attempt 2, attempt 1 finds 1 != 2 after its await and
        // drops its result.
        int deneme = ++sonDeneme;
        deneniyor = true;
        try
        {
            var sonuc = await SunucuAdresi.DeneAsync(koken);
            if (deneme != sonDeneme) return;
            if (sonuc.Basarili)
            {
                // Yönlendirme sonrası kök değiştiyse bundan sonra o adres kullanılsın.
                if (sonuc.SonKoken is { } sonKoken && !string.Equals(sonKoken, koken, StringComparison.OrdinalIgnoreCase))
                {
                    koken = sonKoken;
                    ayar.Adres = sonKoken;
                    // The redirected origin is saved at once, so later launches start from it.
                    ayar.Kaydet();
                }

                // Cleared before navigating because GezintiBitti ignores every completion while
                // this flag is set, and it must judge the real page.
                hataSayfasinda = false;
                web.CoreWebView2.Navigate(koken + "/");
                return;
            }

            // If the error page is already shown, the new reason is posted to it as a "basarisiz:"
            // message instead of rebuilding the page.
            if (hataSayfasinda)
                web.CoreWebView2.PostWebMessageAsString("basarisiz:" + sonuc.Hata);
            else
                HataSayfasiGoster(sonuc.Hata);
        }
        finally
        {
            // Only the newest attempt clears the flag. An older attempt that finishes late must
            // not clear it while a newer probe is still running.
            if (deneme == sonDeneme) deneniyor = false;
        }
    }

    void GezintiBitti(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // This also skips the completion of the error page's own NavigateToString, so showing the
        // error page does not re-enter this method.
        if (hataSayfasinda)
            return;

        // Gateway-range statuses count as failures even when the navigation reports success; an
        // HTTP 503 gives the message "(HTTP 503)".
        bool serverError = e.HttpStatusCode is >= 502 and <= 504;
        if (e.IsSuccess && !serverError)
            return;

        // Cancelled navigations and navigations that need credentials or proxy authentication
        // leave the current page in place.
        bool sahteIptal = !e.IsSuccess && (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled
                                           || e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidAuthenticationCredentialsRequired
                                           || e.WebErrorStatus == CoreWebView2WebErrorStatus.ValidProxyAuthenticationRequired);
        if (sahteIptal)
            return;

        // The reason is chosen from the error status. Timeout gives the timeout text, any
        // certificate status gives the certificate text, and unlisted statuses get the generic
        // text.
        string neden = serverError
            ? $"Sunucu şu an hizmet vermiyor (HTTP {e.HttpStatusCode})."
            : e.WebErrorStatus switch
        {
            CoreWebView2WebErrorStatus.HostNameNotResolved  => "Sunucunun adı bulunamadı. İnternet bağlantınızı kontrol edin.",
            CoreWebView2WebErrorStatus.Timeout              => "Sunucu zamanında yanıt vermedi.",
            CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or CoreWebView2WebErrorStatus.CertificateExpired
                or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors or CoreWebView2WebErrorStatus.CertificateRevoked
                or CoreWebView2WebErrorStatus.CertificateIsInvalid => "Sunucunun güvenlik sertifikası geçersiz.",
            _ => "Sunucu bağlantıyı kabul etmedi ya da yanıt vermiyor.",
        };
        HataSayfasiGoster(neden);
    }

    void HataSayfasiGoster(string neden)
    {
        if (web.CoreWebView2 is null) return;
        // The flag is set before navigating, so the completion of this navigation is ignored and
        // the page's web messages are accepted.
        hataSayfasinda = true;
        // Every placeholder value is HTML-encoded except the colour, which is inserted from the
        // brand as it is. Replace substitutes every occurrence.
        var html = Marka.KaynakMetni("hata.html")
            .Replace("{{AD}}", HtmlKodla(marka.Ad))
            .Replace("{{ADRES}}", HtmlKodla(koken))
            .Replace("{{NEDEN}}", HtmlKodla(neden))
            .Replace("{{RENK}}", marka.AnaRenk);
        web.CoreWebView2.NavigateToString(html);
    }

    /// <summary>
    /// Hata sayfasından gelen iletiler: "yeniden" tekrar dener, "sunucu" sunucu seçimini açar.
    /// </summary>
    async void MesajGeldi(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!hataSayfasinda)
            return;
        string? ileti;
        // TryGetWebMessageAsString throws when the message is not a string; such messages are
        // ignored.
        try { ileti = e.TryGetWebMessageAsString(); }
        catch { return; }

        // A retry request is ignored while another attempt is running.
        if (ileti == "yeniden" && !deneniyor)
            await SunucuyaGitAsync();
        else if (ileti == "sunucu")
            SunucuyuDegistir();
    }

    // ------------------------------------------------------------------ sunucu değiştir (ctrl+shift+S)

    void SunucuyuDegistir()
    {
        // ShowDialog keeps processing input, so the shortcut or the system menu could call this
        // method again while the dialog is open; the flag stops a second dialog.
        if (secimAcik)
            return;
        secimAcik = true;
        try
        {
            if (pencereTamEkranda)
                TamEkranAyarla(false);
            // The dialog edits this same settings object and saves it when it succeeds.
            var baglan = new BaglantiPenceresi(ayar, ilkAcilis: false) { Owner = this };
            if (baglan.ShowDialog() == true)
            {
                // If the saved address does not normalize, the current origin is kept.
                koken = SunucuAdresi.Duzenle(ayar.Adres) ?? koken;

                // Cleared so that a failure of the new probe rebuilds the error page, which shows
                // the new address, instead of posting to the old page.
                hataSayfasinda = false;
                // Not awaited; its newer attempt number makes any probe still running stale.
                _ = SunucuyaGitAsync();
            }
        }
        finally
        {
            secimAcik = false;
        }
    }

    void Hakkinda() => new HakkindaPenceresi(koken) { Owner = this }.ShowDialog();

    // ------------------------------------------------------------------ klavye

    void TusaBasildi(object sender, KeyEventArgs e)
    {
        var k    = e.Key == Key.System ? e.SystemKey : e.Key;
        var mod  = Keyboard.Modifiers;
        var ctrl = mod == ModifierKeys.Control;

        // F11 acts only with no modifiers, and Ctrl+Shift+S needs exactly those two modifiers. The
        // zoom keys accept both the main keyboard keys and the numpad keys.
        if (k == Key.F11 && mod == ModifierKeys.None) TamEkranAyarla(!pencereTamEkranda);
        else if (k == Key.S && mod == (ModifierKeys.Control | ModifierKeys.Shift)) SunucuyuDegistir();
        else if (ctrl && (k == Key.OemPlus || k == Key.Add)) Yakinlastir(+1);
        else if (ctrl && (k == Key.OemMinus || k == Key.Subtract)) Yakinlastir(-1);
        else if (ctrl && (k == Key.D0 || k == Key.NumPad0)) YakinlikAyarla(1);
        else if (ctrl && k == Key.P && web.CoreWebView2 is { } c && !hataSayfasinda) c.ShowPrintUI();
        else return;
        e.Handled = true;
    }

    /// <summary>
    /// Yakınlaş/uzaklaş: bir sonraki ya da bir önceki yakınlık adımına geçer.
    /// </summary>
    void Yakinlastir(int yon)
    {
        var simdiki = web.ZoomFactor;
        // Steps are compared with a 0.001 margin. From 1.00, zooming in gives 1.10. From 1.30,
        // zooming out gives 1.25. At 3.0 no step is larger, so it stays at 3.0; at 0.50 zooming
        // out stays at 0.50.
        var hedef = yon > 0
            ? yakinlikAdimlari.FirstOrDefault(a => a > simdiki + 0.001, yakinlikAdimlari[^1])
            : yakinlikAdimlari.LastOrDefault(a => a < simdiki - 0.001, yakinlikAdimlari[0]);
        YakinlikAyarla(hedef);
    }

    void YakinlikAyarla(double deger)
    {
        web.ZoomFactor = deger;
        ayar.Yakinlik = deger;
    }

    /// <summary>
    /// Saved zoom values are limited to 0.25–5.0: 7.0 becomes 5.0, and NaN or infinity becomes 1.0.
    /// </summary>
    static double Sinirla(double d) => double.IsFinite(d) ? Math.Clamp(d, 0.25, 5.0) : 1.0;

    // ------------------------------------------------------------------ tam ekran (F11)

    void TamEkranAyarla(bool ac)
    {
        if (ac == pencereTamEkranda)
            return;
        pencereTamEkranda = ac;
        if (ac)
        {
            // Only Maximized is remembered; a normal or minimized window is restored as Normal.
            tamEkranOncesi = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // A window that is already maximized is restored first, so the maximize below applies
            // again with the border removed.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;        // kenarlık kalkınca maximize = tam ekran
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // The window passes through Normal first, then is maximized again only if it was
            // maximized before full screen.
            WindowState = WindowState.Normal;
            if (tamEkranOncesi == WindowState.Maximized)
                WindowState = WindowState.Maximized;
        }
    }

    /// <summary>Sistem menüsüne eklenen komutları yakalar.</summary>
    nint PencereIletisi(nint hwnd, int ileti, nint w, nint l, ref bool islendi)
    {
        if (ileti != WM_SYSCOMMAND) return nint.Zero;
        // For example, a wParam of 0x0021 masks to 0x0020, which is 32, the full-screen command.
        switch ((int)(w.ToInt64() & 0xFFF0))  // alt 4 bit yok sayılır
        {
            // The work is deferred out of the window procedure with BeginInvoke. Marking the
            // message handled stops default processing, and commands not listed here are left to
            // Windows.
            case KomutSunucu:    Dispatcher.BeginInvoke(SunucuyuDegistir); islendi = true; break;
            case KomutTamEkran:  Dispatcher.BeginInvoke(() => TamEkranAyarla(!pencereTamEkranda)); islendi = true; break;
            case KomutHakkinda:  Dispatcher.BeginInvoke(Hakkinda); islendi = true; break;
        }
        return nint.Zero;
    }

    void KonumuGeriYukle()
    {
        var m = ayar.Pencere;
        // Saved geometry is used only when it is at least 400×300 and still visible enough on the
        // current screens.
        if (m is { Genislik: >= 400, Yukseklik: >= 300 } && EkrandaMi(new Rect(m.Sol, m.Ust, m.Genislik, m.Yukseklik)))
        {
            Left = m.Sol;
            Top = m.Ust;
            Width = m.Genislik;
            Height = m.Yukseklik;
        }
        else
        {
            var a = SystemParameters.WorkArea;
            // Otherwise the window is centered in the work area, capped at 1280×820 or 92% of the
            // area. A 1366×728 area gives about 1256.7×669.8.
            Width = Math.Min(1280, a.Width * 0.92);
            Height = Math.Min(820, a.Height * 0.92);
            Left = a.Left + (a.Width - Width) / 2;
            Top = a.Top + (a.Height - Height) / 2;
        }
        if (m?.Buyutulmus == true) WindowState = WindowState.Maximized;
        // Full screen is applied once, after the first render, through a handler that removes
        // itself.
        if (m?.TamEkran == true) ContentRendered += IlkCizimdeTamEkran;
    }

    void IlkCizimdeTamEkran(object? sender, EventArgs e)
    {
        ContentRendered -= IlkCizimdeTamEkran;
        TamEkranAyarla(true);
    }

    /// <summary>Kayıtlı pencere alanının ekranlarda yeterince görünür olup olmadığı.</summary>
    static bool EkrandaMi(Rect r)
    {
        // The bounding rectangle of all monitors.
        var alan = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        var kesisim = Rect.Intersect(r, alan);
        // The saved rectangle must overlap it by at least 160×120. A rectangle that only overlaps
        // 100 pixels wide is rejected.
        return !kesisim.IsEmpty && kesisim.Width >= 160 && kesisim.Height >= 120;
    }

    // ------------------------------------------------------------------ çıkış

    void KonumuKaydet()
    {
        if (web.CoreWebView2 is not null)
            ayar.Yakinlik = web.ZoomFactor;

        // Büyütülmüş ya da tam ekranda normal pencere alanı RestoreBounds'tadır.
        var h = RestoreBounds;
        // If RestoreBounds is empty or has no width, the current bounds are used.
        if (h.IsEmpty || h.Width < 1)
            h = new Rect(Left, Top, ActualWidth, ActualHeight);
        ayar.Pencere = new PencereAyari
        {
            Sol = Math.Round(h.Left),
            Ust = Math.Round(h.Top),
            Genislik = Math.Round(h.Width),
            Yukseklik = Math.Round(h.Height),
            Buyutulmus = pencereTamEkranda ? tamEkranOncesi == WindowState.Maximized : WindowState == WindowState.Maximized,
            TamEkran = pencereTamEkranda,
        };
        ayar.Kaydet();
    }

    /// <summary>Metni HTML entity'ye çevirir; güvenilir olmayan girdi sayfaya veri olarak yazılır.</summary>
    internal static string HtmlKodla(string s) => System.Net.WebUtility.HtmlEncode(s) ?? "";

    /// <summary>
    /// Must stay ascending, because Yakinlastir takes the first larger and the last smaller step.
    /// </summary>
    static readonly double[] yakinlikAdimlari = { 0.50, 0.67, 0.75, 0.80, 0.90, 1.00, 1.10, 1.25, 1.50, 1.75, 2.00, 2.5, 3.0 };
}
