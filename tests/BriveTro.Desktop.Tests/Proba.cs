using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Testele împart variabilele de mediu, portalul de probă și stările statice ale programului.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriveTro.Desktop.Tests
{
    /// <summary>
    /// Ce au în comun testele: un dosar temporar, portalul de probă (stubs/portal) pe 127.0.0.1
    /// cu fișierele site-ului în Proba.Site, și programul îndreptat spre el prin DALTELOR_SITE,
    /// DALTELOR_PORTAL și DALTELOR_MCP; Credential Manager e stand-in-ul din stubs/credentiale.
    /// </summary>
    internal static class Proba
    {
        public static readonly string Dosar = Path.Combine(Path.GetTempPath(), "brivetro-teste-" + Guid.NewGuid().ToString("N"));
        public static readonly string Site = Path.Combine(Dosar, "site");
        public static readonly BriveTro.Portal.Portal Portal;
        public static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });

        static Proba()
        {
            Directory.CreateDirectory(Site);
            Environment.SetEnvironmentVariable("DALTELOR_CREDENTIALE", Path.Combine(Dosar, "credentiale"));
            Portal = Porneste(Site);
            foreach (var v in new[] { "DALTELOR_SITE", "DALTELOR_PORTAL", "DALTELOR_MCP" })
                Environment.SetEnvironmentVariable(v, Portal.Adresa);
        }

        /// <summary>Un portal de probă nou, pe un port liber.</summary>
        public static BriveTro.Portal.Portal Porneste(string fisiere)
        {
            var p = new BriveTro.Portal.Portal(PortLiber(), fisiere) { AsteptareSecunde = 2 };
            p.Porneste();
            return p;
        }

        public static int PortLiber()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Conectează calculatorul prin Conectare și întoarce cheia păstrată.</summary>
        public static string Conecteaza()
        {
            Assert.Equal("", Conecteaza(a => a));
            return Cheie.Dispozitiv;
        }

        /// <summary>
        /// Conectarea, cum o face programul: Conectare.PornesteAsync pune verificatorul, starea și
        /// așteptarea (sub Mono deschiderea browserului aruncă după ele), portalul trimite înapoi
        /// adresa ro.brivetro.app, care ajunge, trecută prin <paramref name="intoarcere"/>, la
        /// Conectare.AdresaPrimita. Întoarce rezultatul încercării.
        /// </summary>
        public static string Conecteaza(Func<string, string> intoarcere)
        {
            _ = Conectare.PornesteAsync();
            const BindingFlags Ascuns = BindingFlags.NonPublic | BindingFlags.Static;
            object Camp(string nume) => typeof(Conectare).GetField(nume, Ascuns).GetValue(null);
            var asteptare = (TaskCompletionSource<string>)Camp("_asteptare");
            object provocare = typeof(Conectare).GetMethod("Provocare", Ascuns).Invoke(null, new[] { Camp("_verificator") });
            var adresa = Http.GetAsync(Config.Portal + "/dispozitiv?provocare=" + provocare + "&stare=" + Camp("_stare") + "&platforma=windows").Result.Headers.Location;
            Conectare.AdresaPrimita(intoarcere(adresa.OriginalString));
            Assert.True(asteptare.Task.Wait(TimeSpan.FromSeconds(30)));
            return asteptare.Task.Result;
        }

        /// <summary>O cerere cu cheia dispozitivului, din partea chatului.</summary>
        public static HttpResponseMessage Cere(HttpMethod metoda, string cale, string corp = null)
        {
            var c = new HttpRequestMessage(metoda, Portal.Adresa + cale);
            c.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", Cheie.Dispozitiv);
            if (corp != null) c.Content = new StringContent(corp, Encoding.UTF8, "application/json");
            return Http.SendAsync(c).Result;
        }

        /// <summary>Trimite o comandă agentului prin portal și așteaptă rezultatul (cel mult 30 s).</summary>
        public static System.Collections.Generic.Dictionary<string, object> Comanda(string json)
        {
            string id = JsonCititor.Text(JsonCititor.Obiect(Cere(HttpMethod.Post, "/proba/comanda", json).Content.ReadAsStringAsync().Result), "id");
            for (var limita = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < limita;)
            {
                var r = Cere(HttpMethod.Get, "/proba/rezultat?id=" + id);
                if (r.StatusCode == HttpStatusCode.OK) return JsonCititor.Obiect(r.Content.ReadAsStringAsync().Result);
            }
            throw new TimeoutException("agentul n-a răspuns la " + json);
        }

        /// <summary>Scrie catalogul site-ului și uită catalogul ținut de AddOnuri 10 minute.</summary>
        public static void Catalog(string json)
        {
            string cale = Path.Combine(Site, "catalog.json");
            if (json == null) File.Delete(cale); else File.WriteAllText(cale, json);
            typeof(AddOnuri).GetField("_catalog", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>Un fișier al site-ului, cu amprenta lui SHA-256.</summary>
        public static string FisierSite(string nume, byte[] continut)
        {
            File.WriteAllBytes(Path.Combine(Site, nume), continut);
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(continut)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Așteaptă o condiție, cel mult câteva secunde.</summary>
        public static bool Asteapta(Func<bool> conditie, int secunde = 10)
        {
            for (var limita = DateTime.UtcNow.AddSeconds(secunde); DateTime.UtcNow < limita; Thread.Sleep(50))
                if (conditie()) return true;
            return conditie();
        }
    }
}
