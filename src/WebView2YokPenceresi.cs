/*
 * Builds, in code, a fixed-size dialog centred on the screen that tells the user the WebView2
 * Runtime is required, with a single button that closes it.
 */
using System.Windows;
using W = System.Windows.Controls;

namespace Galvotec.Masaustu;

/// <summary>
/// WebView2 Runtime kurulu değilse ana pencere yerine açılan pencere; kapanınca uygulama biter.
/// </summary>
internal sealed class WebView2YokPenceresi : Window
{
    public WebView2YokPenceresi()
    {
        Title = Marka.Gecerli.Ad;
        Icon = Marka.Ikon(32);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Width and height follow the content, so the window fits the text wrapped at its 420
        // MaxWidth plus the 20-unit margin.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;

        // IsDefault and IsCancel let both Enter and Escape press this button, so either key closes
        // the window.
        var kapat = new W.Button { Content = "Kapat", MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
        kapat.Click += (_, _) => Close();

        Content = new W.StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new W.TextBlock
                {
                    Text = Marka.Gecerli.Ad + " çalışmak için Microsoft Edge WebView2 Runtime'a ihtiyaç duyar.\n" +
                           "Bu bileşeni kurduktan sonra uygulamayı yeniden açın.",
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 420,
                    Margin = new Thickness(0, 0, 0, 16),
                },
                kapat,
            },
        };
    }
}
