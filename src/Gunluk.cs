using System;
using System.IO;

namespace Galvotec.Masaustu;

/// <summary>
/// Hataları veri klasöründeki <c>hata.log</c> dosyasına yazar. Dosya 512 KB'ı aşınca silinip
/// baştan başlanır.
/// </summary>
internal static class Gunluk
{
    private static readonly object kilit = new();

    public static void Yaz(Exception? hata)
    {
        // A null exception is ignored rather than writing an empty entry.
        if (hata is null) return;
        try
        {
            // The lock keeps the size check, delete and append together when several threads log
            // at once.
            lock (kilit)
            {
                var dosya = Path.Combine(Marka.Gecerli.VeriKlasoru, "hata.log");
                Directory.CreateDirectory(Path.GetDirectoryName(dosya)!);

                var dosyaBilgi = new FileInfo(dosya);
                // Once over 512 KB the whole file is dropped, so earlier entries are lost rather
                // than trimmed.
                if (dosyaBilgi.Exists && dosyaBilgi.Length > 512 * 1024)
                    dosyaBilgi.Delete();

                File.AppendAllText(dosya,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] sürüm {Marka.Surum}{Environment.NewLine}" +
                    $"{hata}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
            // Günlük yazılamıyorsa yapacak başka bir şey yok — uygulamayı bunun yüzünden düşürmem.
        }
    }
}
