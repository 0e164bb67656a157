/*
 * Lets the user choose the central server, a server on this machine by port, or a network address,
 * and tests that address before saving it. The constructor fills in the brand text and restores
 * the previous choice from Ayarlar. Baglan_Click checks the input, builds an origin address and
 * awaits SunucuAdresi.DeneAsync under the token source held in deneme. Closing the window,
 * pressing Vazgeç or pressing Escape cancels that token. Ayarlar is written and saved only after a
 * successful test, and only then is DialogResult set to true.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Galvotec.Masaustu;

/// <summary>
/// Sunucu seçim penceresi. Üç seçenek sunar: merkez sunucu, bu bilgisayardaki yerel sunucu
/// (<see cref="yerelSecenegi"/>) ya da ağdaki bir sunucu (<see cref="agSecenegi"/>).
/// Seçilen adres denenir; başarılıysa ayarlara yazılır, değilse nedeni pencerede gösterilir.
/// </summary>
public partial class BaglantiPenceresi : Window
{
    private readonly Ayarlar ayar;
    /// <summary>
    /// Token source of the running connection attempt. It is replaced on every Baglan click and
    /// cancelled when the window closes or the user cancels.
    /// </summary>
    private CancellationTokenSource? deneme;
    private readonly Marka marka = Marka.Gecerli;

    /// <param name="ilkAcilis">
    /// Uygulama ilk kez mi açılıyor? Öyleyse "Vazgeç" düğmesi gizlenir ve pencere sahibine göre ortalanmaz.
    /// </param>
    public BaglantiPenceresi(Ayarlar ayar, bool ilkAcilis)
    {
        this.ayar = ayar;
        InitializeComponent();

        Title = marka.Ad + " – Sunucu seçimi";
        Icon = Marka.Ikon(32);
        ikon.Source = Marka.Ikon(128);
        adMetni.Text = marka.Ad;
        altBaslikMetni.Text = marka.AltBaslik;
        merkezAdresMetni.Text = new Uri(marka.MerkezAdresi).Host;
        portKutusu.Text = new Uri(marka.YerelVarsayilan).Port.ToString();

        vazgecDugmesi.Visibility = ilkAcilis ? Visibility.Collapsed : Visibility.Visible;
        if (!ilkAcilis) WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Daha önce bir sunucu seçildiyse pencere o seçimle açılır.
        switch (ayar.SunucuTuru)
        {
            case SunucuTuru.Yerel:
                yerelSecenegi.IsChecked = true;
                // If the saved address does not parse as an absolute URI, the port box keeps the
                // default port.
                if (Uri.TryCreate(ayar.Adres, UriKind.Absolute, out var kayitliYerel))
                    portKutusu.Text = kayitliYerel.Port.ToString();
                break;
            case SunucuTuru.Ag:
                agSecenegi.IsChecked = true;
                adresKutusu.Text = ayar.Adres ?? "";
                break;
        }

        SourceInitialized += (_, _) => Yerel.YuvarlakKose(this);
        // Cancelling here makes a pending DeneAsync throw OperationCanceledException, which
        // Baglan_Click swallows.
        Closed += (_, _) => deneme?.Cancel();
    }


    private void Secenek_Checked(object sender, RoutedEventArgs e)
    {
        if (hataKutusu is null) return;        // InitializeComponent sırasında tetiklenir
        HataGizle();

        if (sender == agSecenegi)
            Dispatcher.BeginInvoke(() => adresKutusu.Focus(), DispatcherPriority.Input);
        if (sender == yerelSecenegi)
            Dispatcher.BeginInvoke(() => portKutusu.Focus(), DispatcherPriority.Input);
    }

    private void Girdi_KeyDown(object sender, System.Windows.Input.KeyEventArgs e) => HataGizle();

    private async void Baglan_Click(object sender, RoutedEventArgs e)
    {
        HataGizle();

        SunucuTuru tur;
        string? koken;

        if (merkezSecenegi.IsChecked == true)
        {
            tur = SunucuTuru.Merkez;
            koken = SunucuAdresi.Duzenle(marka.MerkezAdresi);
        }
        else if (yerelSecenegi.IsChecked == true)
        {
            tur = SunucuTuru.Yerel;
            // Rejects non-numbers and values out of range, such as "abc", "0" or "70000", before
            // any connection is tried.
            if (!int.TryParse(portKutusu.Text.Trim(), out var port) || port is < 1 or > 65535)
            {
                HataGoster("Port 1 ile 65535 arasında bir sayı olmalı.");
                portKutusu.Focus();
                return;
            }

            // Sunucu kendi bilgisayarında oturuyor; ağ adresini ben uydurmam.
            var temel = new Uri(marka.YerelVarsayilan);
            koken = $"{temel.Scheme}://localhost:{port}";
        }
        else
        {
            tur = SunucuTuru.Ag;
            koken = SunucuAdresi.Duzenle(adresKutusu.Text);
            if (koken is null)
            {
                HataGoster(string.IsNullOrWhiteSpace(adresKutusu.Text)
                    ? "Sunucunun adresini yazın."
                    : "Bu adres geçerli görünmüyor. Örnek: 192.168.1.20:5480");
                adresKutusu.Focus();
                return;
            }
        }

        // Only the central branch can reach this point with a null origin, when
        // SunucuAdresi.Duzenle rejects the brand's MerkezAdresi.
        if (koken is null) { HataGoster("Sunucu adresi geçersiz."); return; }

        Mesgul(true);
        // Cancels any earlier attempt before replacing the source, so a stale result cannot arrive
        // afterwards.
        deneme?.Cancel();
        deneme = new CancellationTokenSource();

        SaglikSonucu sonuc;
        try
        {
            sonuc = await SunucuAdresi.DeneAsync(koken, deneme.Token);
        }
        catch (OperationCanceledException) { return; }      // pencere kapatıldı ya da "Vazgeç"
        finally
        {
            // Skips restoring the button once the window is no longer loaded, for example after it
            // was closed during the attempt.
            if (IsLoaded) Mesgul(false);
        }

        if (!sonuc.Basarili)
        {
            HataGoster(koken + " adresine bağlanılamadı. " + sonuc.Hata);
            return;
        }

        ayar.SunucuTuru = tur;
        ayar.Adres = sonuc.SonKoken ?? koken;   // denemenin yanıt aldığı adres varsa onu sakla
        ayar.Kaydet();

        // Setting DialogResult closes a window opened with ShowDialog and returns true to the
        // caller.
        DialogResult = true;
    }

    private void Mesgul(bool mesgul)
    {
        baglanDugmesi.IsEnabled = !mesgul;   // deneme sürerken ikinci kez tıklanamasın
        baglanMetni.Text = mesgul ? "Bağlantı deneniyor…" : "Bağlan";
    }

    private void HataGoster(string metin)
    {
        hataMetni.Text = metin;
        hataKutusu.Visibility = Visibility.Visible;
    }

    private void HataGizle() => hataKutusu.Visibility = Visibility.Collapsed;

    private void Kapat_Click(object sender, RoutedEventArgs e)
    {
        deneme?.Cancel();
        DialogResult = false;
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        // Escape goes through Kapat_Click, so it cancels the attempt and returns false just like
        // the Vazgeç button.
        if (e.Key == System.Windows.Input.Key.Escape) { Kapat_Click(this, e); e.Handled = true; }
        base.OnKeyDown(e);
    }

}
