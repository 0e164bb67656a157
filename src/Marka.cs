using System;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Galvotec.Masaustu;

/// <summary>
/// Uygulamaya gömülü <c>marka.json</c>'dan okunan marka bilgisi.
/// </summary>
public sealed class Marka
{
    /// <summary>
    /// Defaults apply to keys missing from marka.json; an empty Kimlik puts data straight under the
    /// GALVOTEC folder.
    /// </summary>
    public string Kimlik { get; init; } = "";
    public string Ad { get; init; } = "";
    public string AltBaslik { get; init; } = "";
    public string AnaRenk { get; init; } = "#1F5BD8";
    public string MerkezAdresi { get; init; } = "";
    public string YerelVarsayilan { get; init; } = "http://localhost:5480";

    /// <summary>
    /// Uygulama verilerinin (ör. hata günlüğü) tutulduğu klasör.
    /// </summary>
    public string VeriKlasoru =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "GALVOTEC", Kimlik);

    /// <summary>
    /// Derlemenin bilgi sürümü; '+' işaretinden sonraki ek atılır.
    /// </summary>
    public static string Surum
    {
        get
        {
            var bilgi = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                        ?? "0.0.0";
            // Index 0 is excluded, so a string starting with '+' is returned unchanged. Example:
            // "1.4.2+abc123" becomes "1.4.2".
            var arti = bilgi.IndexOf('+');
            return arti > 0 ? bilgi[..arti] : bilgi;
        }
    }

    private static Marka? gecerli;
    /// <summary>
    /// Loaded lazily on first use and then cached; not locked, so two threads may each load once.
    /// </summary>
    public static Marka Gecerli => gecerli ??= Yukle();

    private static Marka Yukle()
    {
        // Resource names must match exactly; a missing resource stops loading with a clear error.
        using var akim = Assembly.GetExecutingAssembly().GetManifestResourceStream("marka.json")
            ?? throw new InvalidOperationException("Marka bilgisi uygulamaya gömülmemiş.");

        // Case-insensitive so JSON keys like "ad" or "merkezAdresi" bind to these properties.
        var secenek = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        return JsonSerializer.Deserialize<Marka>(akim, secenek)
            ?? throw new InvalidOperationException("Marka bilgisi okunamadı.");
    }

    /// <summary>
    /// Throws if AnaRenk is not a colour string that WPF understands.
    /// </summary>
    public System.Windows.Media.Color Renk =>
        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(AnaRenk);

    /// <summary>
    /// Gömülü <c>marka.ico</c>'dan, istenen boyuta eşit ya da ondan büyük en küçük çerçeveyi döner.
    /// Öyle bir çerçeve yoksa dosyanın ilk çerçevesi kullanılır.
    /// </summary>
    public static BitmapSource Ikon(int boyut)
    {
        using var akim = Assembly.GetExecutingAssembly().GetManifestResourceStream("marka.ico")!;
        var cozucu = new IconBitmapDecoder(akim, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

        var secilen = cozucu.Frames[0];
        foreach (var cerceve in cozucu.Frames)
        {
            // Example: frames 16, 32, 48, 256 and request 40 give 48; a request of 512 finds none
            // and keeps the first frame.
            if (cerceve.PixelWidth >= boyut && (secilen.PixelWidth < boyut || cerceve.PixelWidth < secilen.PixelWidth))
                secilen = cerceve;
        }

        // Frozen so the image can be used from other threads and cached by WPF.
        secilen.Freeze();
        return secilen;
    }

    /// <summary>Gömülü bir metin kaynağını okur.</summary>
    public static string KaynakMetni(string ad)
    {
        // A wrong name yields a null stream and fails at the reader.
        using var akim = Assembly.GetExecutingAssembly().GetManifestResourceStream(ad);
        using var okuyucu = new StreamReader(akim!);
        return okuyucu.ReadToEnd();
    }
}
