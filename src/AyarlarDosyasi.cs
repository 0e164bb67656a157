/*
 * Settings model stored as indented camelCase JSON, with enums written as names, in ayar.json
 * under the brand data folder. Loading returns defaults when the file is missing, unreadable or
 * holds null. Saving writes a temporary file and moves it over the old one, and ignores any
 * failure.
 */
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galvotec.Masaustu;

public sealed class PencereAyari
{
    public double Sol { get; set; }
    public double Ust { get; set; }
    public double Genislik { get; set; }
    public double Yukseklik { get; set; }
    public bool Buyutulmus { get; set; }
    public bool TamEkran { get; set; }
}

public sealed class Ayarlar
{
    public SunucuTuru? SunucuTuru { get; set; }
    public string? Adres { get; set; }
    public double Yakinlik { get; set; } = 1.0;
    public PencereAyari? Pencere { get; set; }

    [JsonIgnore]
    public bool SunucuSecildi => SunucuTuru is not null && SunucuAdresi.Duzenle(Adres) is not null;

    static string Yol => Path.Combine(Marka.Gecerli.VeriKlasoru, "ayar.json");
    static readonly JsonSerializerOptions secenek = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static Ayarlar Yukle()
    {
        try
        {
            if (File.Exists(Yol))
                return JsonSerializer.Deserialize<Ayarlar>(File.ReadAllText(Yol), secenek) ?? new Ayarlar();
        }
        catch { }
        // Reached when the file is missing or fails to read or deserialize.
        return new Ayarlar();
    }

    public void Kaydet()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Yol)!);
            // Writing to a .yeni file first means a failed write leaves the previous settings file
            // intact.
            var tmp = Yol + ".yeni";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, secenek));
            File.Move(tmp, Yol, overwrite: true);
        }
        catch { }
    }
}
