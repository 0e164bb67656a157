using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Galvotec.Masaustu;

/// <summary>
/// Sunucu adresini köke (scheme://host[:port]) çevirir ve sunucunun yanıt verip vermediğini dener.
/// </summary>
public static class SunucuAdresi
{
    // One client for the whole run; each check sets its own time limit instead of HttpClient.Timeout.
    static readonly HttpClient istemci = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Yazılan ya da kayıtlı adresi kök olarak döner; kök olamıyorsa null.
    /// Example: "192.168.1.20:5480" gives "http://192.168.1.20:5480".
    /// </summary>
    public static string? Duzenle(string? adres)
    {
        if (string.IsNullOrWhiteSpace(adres))
            return null;
        adres = adres.Trim();
        // Without a scheme the user typed a host and port, which the dialog takes as http.
        if (!adres.Contains("://"))
            adres = "http://" + adres;
        if (!Uri.TryCreate(adres, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            || uri.Host.Length == 0)
            return null;
        // Authority leaves out user info and a default port; Uri has already lower-cased the host.
        return uri.Scheme + "://" + uri.Authority;
    }

    /// <summary>
    /// Kökün ana sayfasını bir kez ister. Yönlendirmeden sonra yanıt veren kök SonKoken'dir.
    /// Throws OperationCanceledException only when <paramref name="iptal"/> is cancelled.
    /// </summary>
    public static async Task<SaglikSonucu> DeneAsync(string koken, CancellationToken iptal = default)
    {
        using var sure = CancellationTokenSource.CreateLinkedTokenSource(iptal);
        sure.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            using var yanit = await istemci.GetAsync(koken + "/", HttpCompletionOption.ResponseHeadersRead, sure.Token);
            if (!yanit.IsSuccessStatusCode)
                return new SaglikSonucu(false, $"Sunucu şu an hizmet vermiyor (HTTP {(int)yanit.StatusCode}).");
            return new SaglikSonucu(true, null, Duzenle(yanit.RequestMessage?.RequestUri?.AbsoluteUri));
        }
        catch (OperationCanceledException) when (!iptal.IsCancellationRequested)
        {
            return new SaglikSonucu(false, "Sunucu zamanında yanıt vermedi.");
        }
        catch (HttpRequestException ex)
        {
            return new SaglikSonucu(false, ex.HttpRequestError switch
            {
                HttpRequestError.NameResolutionError   => "Sunucunun adı bulunamadı. İnternet bağlantınızı kontrol edin.",
                HttpRequestError.SecureConnectionError => "Sunucunun güvenlik sertifikası geçersiz.",
                _ => "Sunucu bağlantıyı kabul etmedi ya da yanıt vermiyor.",
            });
        }
    }
}
