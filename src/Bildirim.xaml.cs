using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Galvotec.Masaustu;

/// <summary>
/// İndirme bitince sahibin ekranının sağ altında beliren küçük bildirim.
/// Yedi saniye sonra kendiliğinden kapanır; fare üzerindeyken süre işlemez.
/// </summary>
public partial class Bildirim : Window
{
    /// <summary>
    /// The single notice currently on screen; cleared in Closed only if it is still this instance.
    /// </summary>
    private static Bildirim? acik;

    private readonly string? dosya;
    private readonly DispatcherTimer zamanlayici =
        new() { Interval = TimeSpan.FromSeconds(7) };

    /// <summary>
    /// A null file marks a failed download: no buttons and a red cross instead of the check mark.
    /// </summary>
    private Bildirim(Window sahip, string baslikMetni, string ayrintiMetni, string? dosya)
    {
        this.dosya = dosya;
        InitializeComponent();

        Owner = sahip;
        baslik.Text = baslikMetni;
        ayrinti.Text = ayrintiMetni;
        ayrinti.ToolTip = dosya ?? ayrintiMetni;

        if (dosya is null)
        {
            // Başarısız indirmede açılacak bir şey yok; göstermeyince satıra gereksiz yer ayrılmıyor.
            dugmeler.Visibility = Visibility.Collapsed;
            isaretZemini.Fill = (Brush)FindResource("HataRengi");
            isaret.Data = Geometry.Parse("M0,0 L9,9 M9,0 L0,9");
        }

        zamanlayici.Tick += (_, _) => Close();
        MouseEnter += (_, _) => zamanlayici.Stop();
        // Restarting the timer begins the full seven seconds again after the mouse leaves.
        MouseLeave += (_, _) => zamanlayici.Start();
        // Placement waits for Loaded because ActualWidth and ActualHeight are known only after
        // layout.
        Loaded += (_, _) => { Yerlestir(); zamanlayici.Start(); };
        // The reference check keeps a closing old notice from clearing the newer one that replaced
        // it.
        Closed += (_, _) => { zamanlayici.Stop(); if (ReferenceEquals(acik, this)) acik = null; };
    }

    /// <summary>
    /// Yeni bildirim, eskisinin üzerine biriktirmek yerine onu değiştirir — indirme başına bir iletiden
    /// fazla ekranı kaplamasın.
    /// </summary>
    public static void Goster(Window sahip, string baslik, string ayrinti, string? dosya)
    {
        // Marshalled to the owner's dispatcher so download code may call this from any thread.
        sahip.Dispatcher.BeginInvoke(() =>
        {
            // No notice is shown for a hidden owner, e.g. one minimised to the tray or closed.
            if (!sahip.IsVisible) return;

            acik?.Close();
            acik = new Bildirim(sahip, baslik, ayrinti, dosya);
            acik.Show();
        });
    }

    /// <summary>
    /// Sahibin bulunduğu ekranın sağ alt köşesine, kenardan biraz içeri yerleşir.
    /// </summary>
    private void Yerlestir()
    {
        var alan = Yerel.EkranDikdortgeni(Owner);
        Left = alan.Right - ActualWidth - Kenar;
        Top = alan.Bottom - ActualHeight - Kenar;
    }

    private const double Kenar = 8;

    private void Ac_Click(object sender, RoutedEventArgs e)
    {
        if (dosya is not null) Yerel.Ac(dosya);
        Close();
    }

    private void Klasor_Click(object sender, RoutedEventArgs e)
    {
        if (dosya is not null) Yerel.KlasordeGoster(dosya);
        Close();
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
}
