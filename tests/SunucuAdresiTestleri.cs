/*
 * Tests SunucuAdresi against a small raw-TCP HTTP server on loopback: Duzenle's turning of typed
 * addresses into roots, and DeneAsync's results for success, redirects, error status, refused
 * connections and cancellation. Each Sunucu answers every connection with one fixed status line,
 * so a 302 whose Location points at a second Sunucu exercises redirect handling.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Galvotec.Masaustu.Tests;

public class SunucuAdresiTestleri
{
    [Fact]
    public void Duzenle_yazilan_adresi_koke_cevirir()
    {
        Assert.Equal("http://192.168.1.20:5480", SunucuAdresi.Duzenle(" 192.168.1.20:5480 "));
        // Path, query and fragment are dropped, and the host comes back lower-cased.
        Assert.Equal("https://pano.example.com", SunucuAdresi.Duzenle("https://Pano.Example.com/giris?x=1#a"));
        // Port 80 is the http default, so Authority leaves it out.
        Assert.Equal("http://localhost", SunucuAdresi.Duzenle("http://localhost:80/"));
        Assert.Null(SunucuAdresi.Duzenle("   "));
        Assert.Null(SunucuAdresi.Duzenle(null));
        Assert.Null(SunucuAdresi.Duzenle("ftp://pano.example.com"));
        Assert.Null(SunucuAdresi.Duzenle("about:blank"));
    }

    [Fact]
    public async Task DeneAsync_yanit_veren_koku_ve_yonlendirmeyi_doner()
    {
        using var hedef = new Sunucu("200 OK");
        var sonuc = await SunucuAdresi.DeneAsync(hedef.Koken);
        Assert.True(sonuc.Basarili);
        Assert.Equal(hedef.Koken, sonuc.SonKoken);

        // HttpClient follows the 302 to hedef, so SonKoken is hedef's root rather than
        // yonlendiren's.
        using var yonlendiren = new Sunucu("302 Found\r\nLocation: " + hedef.Koken + "/giris");
        sonuc = await SunucuAdresi.DeneAsync(yonlendiren.Koken);
        Assert.True(sonuc.Basarili);
        Assert.Equal(hedef.Koken, sonuc.SonKoken);
    }

    [Fact]
    public async Task DeneAsync_hizmet_vermeyen_ve_kapali_sunucuda_nedeni_soyler()
    {
        using var bakimda = new Sunucu("503 Service Unavailable");
        var sonuc = await SunucuAdresi.DeneAsync(bakimda.Koken);
        Assert.False(sonuc.Basarili);
        Assert.Equal("Sunucu şu an hizmet vermiyor (HTTP 503).", sonuc.Hata);

        // Disposing the server stops its listener and leaves a port nothing listens on, so the
        // connection is refused.
        string kapali;
        using (var bos = new Sunucu("200 OK"))
            kapali = bos.Koken;
        sonuc = await SunucuAdresi.DeneAsync(kapali);
        Assert.False(sonuc.Basarili);
        Assert.Equal("Sunucu bağlantıyı kabul etmedi ya da yanıt vermiyor.", sonuc.Hata);
    }

    [Fact]
    public async Task DeneAsync_iptal_edilince_firlatir()
    {
        using var sunucu = new Sunucu("200 OK");
        // An already-cancelled token makes the when filter false, so the cancellation is thrown
        // instead of becoming a timeout result.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => SunucuAdresi.DeneAsync(sunucu.Koken, new CancellationToken(true)));
    }

    /// <summary>Answers every request on 127.0.0.1 with the same status line and headers.</summary>
    sealed class Sunucu : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which is read back after Start.
        /// </summary>
        readonly TcpListener dinleyici = new(IPAddress.Loopback, 0);
        public string Koken { get; }

        public Sunucu(string yanit)
        {
            dinleyici.Start();
            Koken = "http://127.0.0.1:" + ((IPEndPoint)dinleyici.LocalEndpoint).Port;
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        using var baglanti = await dinleyici.AcceptTcpClientAsync();
                        var akim = baglanti.GetStream();
                        var istek = new StringBuilder();
                        var tampon = new byte[4096];
                        // Reads until the blank line that ends the headers, or until the client
                        // closes; any request body is ignored.
                        while (!istek.ToString().Contains("\r\n\r\n"))
                        {
                            int n = await akim.ReadAsync(tampon);
                            if (n == 0) break;
                            istek.Append(Encoding.ASCII.GetString(tampon, 0, n));
                        }
                        // Content-Length 0 and Connection: close let the client finish without
                        // waiting for a body or reusing the connection.
                        var metin = "HTTP/1.1 " + yanit + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
                        await akim.WriteAsync(Encoding.ASCII.GetBytes(metin));
                    }
                }
                catch (Exception) { }   // stopped by Dispose
            });
        }

        /// <summary>
        /// Stopping the listener makes the pending accept throw, and the empty catch ends the loop.
        /// </summary>
        public void Dispose() => dinleyici.Stop();
    }
}
