/*
 * Tests the device connection that Proba.Conecteaza drives: it starts Conectare, fetches the
 * portal's redirect and passes that address, possibly altered, to Conectare.AdresaPrimita. Each
 * failed or mismatched attempt must leave the stored device key unchanged. The class also checks
 * reading a pasted key, and fetching the add-on key from the account.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>
    /// Conectarea calculatorului, cheia lipită de mână și cheia add-on-urilor din cont: proba
    /// --cheie, „Ia cheia din cont” și pasul de după conectare.
    /// </summary>
    public class ConectareTeste
    {
        [Fact]
        public async Task ConectareaPastreazaCheiaCuCareRaspundePortalul()
        {
            Cheie.StergeDispozitiv();
            // Starting from no key, a full round trip returns "" for success, and the new key is
            // accepted by the portal.
            Assert.Equal("", Proba.Conecteaza(a => a));
            Assert.Equal(200, (await Api.CuJeton("GET", "/mobil/eu", null)).Cod);
        }

        [Fact]
        public void AdresaCuAltaStareSauFaraConectarePornitaNuSchimbaCheia()
        {
            string cheia = Proba.Conecteaza(), buna = null;
            Assert.Equal("Conectarea nu se potrivește cu cea pornită din aplicație. Pornește-o din nou.",
                Proba.Conecteaza(a => (buna = a).Replace("stare=", "stare=alta")));
            Assert.Equal(cheia, Cheie.Dispozitiv);

            // Încercarea s-a încheiat: nici adresa bună, venită acum, nu mai schimbă cheia.
            Conectare.AdresaPrimita(buna);
            // Waits 2 s to show that the key stays the same after the attempt has ended.
            Assert.False(Proba.Asteapta(() => Cheie.Dispozitiv != cheia, 2));
        }

        [Fact]
        public void RaspunsulStricatLaSchimbIncheieConectareaCuMesajSiLasaCheia()
        {
            string cheia = Proba.Conecteaza();
            // Un portal captiv răspunde 200 cu o pagină HTML în locul JSON-ului cu jetonul.
            var captiv = new HttpListener();
            // The listener answers one request with HTML and the default 200 status.
            string adresa = "http://127.0.0.1:" + Proba.PortLiber() + "/";
            captiv.Prefixes.Add(adresa);
            captiv.Start();
            Task.Run(() =>
            {
                var c = captiv.GetContext();
                byte[] pagina = Encoding.UTF8.GetBytes("<html>Autentificare Wi-Fi</html>");
                c.Response.OutputStream.Write(pagina, 0, pagina.Length);
                c.Response.Close();
            });
            // DALTELOR_MCP points the token exchange at the listener, so the connection gets HTML
            // instead of JSON.
            Environment.SetEnvironmentVariable("DALTELOR_MCP", adresa);
            try { Assert.Equal("Conectarea n-a mers. Pornește-o din nou.", Proba.Conecteaza(a => a)); }
            finally { Environment.SetEnvironmentVariable("DALTELOR_MCP", Proba.Portal.Adresa); captiv.Close(); }
            Assert.Equal(cheia, Cheie.Dispozitiv);
        }

        [Fact]
        public void CheiaLipitaCaLinkSauSinguraDaAceeasiCheie()
        {
            // A full link with spaces and a query, and the bare key with a trailing space, must
            // both give the same key.
            Assert.Equal("daltelor-a1b2c3", Cheie.DinText(" https://brivetro.ro/mcp/daltelor-a1b2c3/sse?x=1"));
            Assert.Equal("daltelor-a1b2c3", Cheie.DinText("daltelor-a1b2c3 "));
        }

        [Fact]
        public async Task CheiaAddonVineDinContSiStaInCredentialManager()
        {
            Proba.Conecteaza();
            // Deleting the add-on key first shows that IaCheiaAddonAsync fetches a new one; ""
            // means success, and the stored key starts with mx_.
            Cheie.Sterge(Cheie.TintaAddon);

            Assert.Equal("", await Conectare.IaCheiaAddonAsync());
            Assert.True(Cheie.AreCheieAddon);
            Assert.StartsWith("mx_", Cheie.Citeste(Cheie.TintaAddon));
        }

        [Fact]
        public async Task FaraCheiaDispozitivuluiSauCuBiletRefuzatNuSePastreazaNimic()
        {
            Assert.NotNull(Proba.Portal);
            Cheie.Sterge(Cheie.TintaAddon);
            // Without a device key there is nothing to ask the account with, so no add-on key is
            // stored.
            Cheie.StergeDispozitiv();
            Assert.Equal("Calculatorul nu e conectat la cont.", await Conectare.IaCheiaAddonAsync());
            Assert.False(Cheie.AreCheieAddon);

            // Un portal care n-a dat biletul îl refuză.
            Proba.Conecteaza();
            // A second portal that serves the same site but never issued the ticket.
            // DALTELOR_PORTAL is switched to it and restored in the finally block.
            using (var altul = Proba.Porneste(Proba.Site))
            {
                Environment.SetEnvironmentVariable("DALTELOR_PORTAL", altul.Adresa);
                try
                {
                    string eroare = await Conectare.IaCheiaAddonAsync();
                    Assert.Equal("Biletul nu e bun sau a fost folosit.", eroare);
                    Assert.False(Cheie.AreCheieAddon);
                }
                finally { Environment.SetEnvironmentVariable("DALTELOR_PORTAL", Proba.Portal.Adresa); }
            }
        }
    }
}
