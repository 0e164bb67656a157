/*
 * Server selection dialog. It preselects a choice from the saved server type and shows the address
 * row only for choices other than the central server. Connecting probes the chosen server. On
 * success the dialog stores the type and the reported final origin in settings, saves them, and
 * closes with a true result. Cancelling at first launch shuts down the whole application;
 * otherwise it closes with a false result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using ComboBox    = System.Windows.Controls.ComboBox;
using Label       = System.Windows.Controls.Label;
using MessageBox = System.Windows.MessageBox;
using TextBox    = System.Windows.Controls.TextBox;

namespace Galvotec.Masaustu;

public partial class BaglantiPenceresi : Window
{
    readonly Ayarlar ayar;
    readonly bool baslangicta;

    public BaglantiPenceresi(Ayarlar ayar, bool ilk)
    {
        this.ayar = ayar;
        this.baslangicta = ilk;
        InitializeComponent();

        Title = Marka.Gecerli.Ad + " — " + (ilk ? "Sunucu seçin" : "Sunucuyu değiştir");
        Icon  = Marka.Ikon();
        adres.Text = SunucuAdresi.Duzenle(ayar.Adres) ?? "";
        if (ayar.SunucuTuru == SunucuTuru.Yerel)
            yerel.IsChecked = true;
        else if (ayar.SunucuTuru == SunucuTuru.MerkezKapali)
            merkezKapali.IsChecked = true;
        else
            merkez.IsChecked = true;

        Loaded += (_, _) =>
        {
            adres.Focus();
            adres.CaretIndex = adres.Text.Length;
            Yerel.FataKatmanaOtur(this);
        };
    }

    void adresDurumu_Deg(object sender, RoutedEventArgs e)
    {
        // The address field is hidden for the central choice, whose address comes from the brand.
        adresSatiri.Visibility = merkez.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
    }

    async void baglan_Cik(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the probe, so a repeated click cannot start a second
        // probe.
        baglan.IsEnabled = false;
        ilerle.Visibility = Visibility.Visible;
        sonuc.Visibility  = Visibility.Collapsed;

        SaglikSonucu saglik;
        if (merkez.IsChecked == true)
            saglik = await SunucuAdresi.DeneAsync(Marka.Gecerli.MerkezAdresi);
        else if (merkezKapali.IsChecked == true)
            saglik = await SunucuAdresi.DeneAsync(Marka.Gecerli.MerkezKapaliAdresi);
        else
            saglik = await SunucuAdresi.DeneAsync(SunucuAdresi.Duzenle(adres.Text)!);

        ilerle.Visibility = Visibility.Collapsed;
        baglan.IsEnabled  = true;

        if (!saglik.Basarili)
        {
            // On failure the dialog stays open, shows the probe's reason and returns focus to the
            // address.
            sonucMetni.Text = "Bu adreste Pano PHP sunucusu bulunamadı: " + saglik.Hata;
            sonuc.Visibility = Visibility.Visible;
            adres.Focus();
            return;
        }

        ayar.SunucuTuru = merkez.IsChecked == true        ? SunucuTuru.Merkez
                        : merkezKapali.IsChecked == true  ? SunucuTuru.MerkezKapali
                        : SunucuTuru.Yerel;

        // The address is replaced only when the probe reports a final origin. The central choices
        // therefore also store their reported origin here.
        if (saglik.SonKoken is { } sonKoken)
            ayar.Adres = sonKoken;

        ayar.Kaydet();

        DialogResult = true;
        Close();
    }

    void iptal_Ok(object sender, RoutedEventArgs e)
    {
        // At first launch no main window exists yet, so cancelling ends the program instead of
        // only closing the dialog.
        if (baslangicta)
            System.Windows.Application.Current.Shutdown();
        else
        {
            DialogResult = false;
            Close();
        }
    }
}
