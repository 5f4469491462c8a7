using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Cererile către servere: un singur HttpClient pentru tot programul. Răspunsul nu aruncă:
    /// Cod 0 când n-a venit nimic (fără rețea, timp depășit), -1 când lipsește cheia dispozitivului.
    /// </summary>
    internal static class Api
    {
        public static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>Calculatorul nu mai e conectat: fără cheie, sau serverul a spus 401.</summary>
        public static event Action Deconectat;

        public sealed class Raspuns
        {
            public int Cod;
            public string Corp = "";
        }

        /// <summary>Cerere la o adresă întreagă, fără cheia dispozitivului.</summary>
        public static Task<Raspuns> FaraJeton(string metoda, string url, string corp) => TrimiteAsync(metoda, url, corp, null);

        /// <summary>Cerere la Config.Mcp + cale, cu cheia dispozitivului.</summary>
        public static async Task<Raspuns> CuJeton(string metoda, string cale, string corp)
        {
            string jeton = Cheie.Dispozitiv;
            if (jeton.Length == 0)
            {
                Deconectat?.Invoke();
                return new Raspuns { Cod = -1 };
            }
            var r = await TrimiteAsync(metoda, Config.Mcp + cale, corp, jeton);
            if (r.Cod == 401) Deconectat?.Invoke();
            return r;
        }

        private static async Task<Raspuns> TrimiteAsync(string metoda, string url, string corp, string jeton)
        {
            try
            {
                using (var cerere = new HttpRequestMessage(new HttpMethod(metoda), url))
                {
                    if (jeton != null) cerere.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jeton);
                    if (corp != null) cerere.Content = new StringContent(corp, Encoding.UTF8, "application/json");
                    using (var r = await Http.SendAsync(cerere))
                        return new Raspuns { Cod = (int)r.StatusCode, Corp = r.Content == null ? "" : await r.Content.ReadAsStringAsync() };
                }
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                Jurnal.Scrie("api: " + metoda + " " + url + " fara raspuns (" + e.GetBaseException().Message + ")");
                return new Raspuns { Cod = 0 };
            }
        }
    }
}
