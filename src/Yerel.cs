using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Galvotec.Masaustu;

/// <summary>
/// Pencerelerin kullandığı Windows çağrıları (user32, dwmapi) ve kabuk açma işleri.
/// </summary>
internal static class Yerel
{
    const int SW_RESTORE = 9;
    const uint MF_STRING = 0x0000, MF_SEPARATOR = 0x0800;
    const int DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWCP_ROUND = 2;
    const uint MONITOR_DEFAULTTONEAREST = 2;

    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }

    /// <summary>-1 lets any process bring its window to the front.</summary>
    [DllImport("user32.dll")]
    public static extern bool AllowSetForegroundWindow(int processId);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(nint hwnd, int komut);

    [DllImport("user32.dll")]
    static extern nint GetSystemMenu(nint hwnd, bool geriAl);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool AppendMenu(nint menu, uint bayrak, nint komut, string? metin);

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint hwnd, int ozellik, ref int deger, int boyut);

    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint bayrak);

    [DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint ekran, ref MONITORINFO bilgi);

    static nint Tutamac(Window w) => new WindowInteropHelper(w).Handle;

    /// <summary>Pencereyi öne getirir; simge durumundaysa önceki boyutuna döndürür.</summary>
    public static void OneGetir(Window p)
    {
        // SW_RESTORE returns a minimised window to maximised when it was maximised before.
        if (p.WindowState == WindowState.Minimized)
            ShowWindow(Tutamac(p), SW_RESTORE);
        p.Show();
        p.Activate();
    }

    /// <summary>Sistem menüsünün sonuna öğe ekler; metni null olan öğe ayraçtır.</summary>
    public static void SistemMenusuneEkle(Window w, params (int Komut, string? Metin)[] ogeler)
    {
        var menu = GetSystemMenu(Tutamac(w), false);
        foreach (var (komut, metin) in ogeler)
            AppendMenu(menu, metin is null ? MF_SEPARATOR : MF_STRING, komut, metin);
    }

    /// <summary>Windows 11'de köşeleri yuvarlatır; Windows 10 isteği reddeder ve bir şey değişmez.</summary>
    public static void YuvarlakKose(Window w)
    {
        int tercih = DWMWCP_ROUND;
        DwmSetWindowAttribute(Tutamac(w), DWMWA_WINDOW_CORNER_PREFERENCE, ref tercih, sizeof(int));
    }

    /// <summary>Pencerenin bulunduğu ekranın görev çubuğu dışındaki alanı, WPF birimleriyle.</summary>
    public static Rect EkranDikdortgeni(Window w)
    {
        var bilgi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(MonitorFromWindow(Tutamac(w), MONITOR_DEFAULTTONEAREST), ref bilgi);
        var r = bilgi.rcWork;
        // Win32 gives device pixels; WPF places windows in units of 1/96 inch.
        var dpi = VisualTreeHelper.GetDpi(w);
        return new Rect(r.Left / dpi.DpiScaleX, r.Top / dpi.DpiScaleY,
                        (r.Right - r.Left) / dpi.DpiScaleX, (r.Bottom - r.Top) / dpi.DpiScaleY);
    }

    /// <summary>Dosyayı ya da adresi Windows'un onun için seçtiği programla açar.</summary>
    public static void Ac(string yol) =>
        Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true })?.Dispose();

    /// <summary>Dosyayı seçili olarak gösteren bir Gezgin penceresi açar.</summary>
    public static void KlasordeGoster(string dosya) =>
        Process.Start("explorer.exe", $"/select,\"{dosya}\"")?.Dispose();
}
