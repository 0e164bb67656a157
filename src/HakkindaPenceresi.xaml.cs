/*
 * Shows an about window with the brand name, subtitle, icon, assembly version and the server
 * address given by the caller. Its only action is closing.
 */
using System.Windows;

namespace Galvotec.Masaustu;

public partial class HakkindaPenceresi : Window
{
    public HakkindaPenceresi(string sunucu)
    {
        InitializeComponent();

        var marka = Marka.Gecerli;
        Title = marka.Ad + " hakkında";
        Icon = Marka.Ikon(32);
        ikon.Source = Marka.Ikon(128);
        adMetni.Text = marka.Ad;
        altBaslikMetni.Text = marka.AltBaslik;
        surumMetni.Text = "Sürüm " + Marka.Surum;
        sunucuMetni.Text = "Bağlı sunucu: " + sunucu;

        // Köşeler, pencerenin tutamacı oluşunca yuvarlatılır.
        SourceInitialized += (_, _) => Yerel.YuvarlakKose(this);
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();
}
