// Portal.cs - a stand-in, for tests and trial runs, for the program's web servers (the public
// site, the account portal and the /mobil server), bound to 127.0.0.1. Everything is kept in
// memory; codes, keys, tickets and ids are random. Run: mono Portal.exe PORT DOSAR
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BriveTro.Portal
{
    /// <summary>
    /// Portalul de probă: fișierele din /desktop/, pagina /dispozitiv, schimbul codului pe cheie,
    /// cheia add-on-urilor, coada agentului (Mobil.cs) și pagina chatului (Asistent.cs).
    /// </summary>
    public sealed partial class Portal : IDisposable
    {
        private const string TipJson = "application/json; charset=utf-8";
        private static readonly RandomNumberGenerator Rng = RandomNumberGenerator.Create();

        private readonly int _port;
        private readonly string _dosar;
        private readonly HttpListener _ascultator = new HttpListener();
        // Toată starea stă sub acest lacăt; Monitor.PulseAll trezește cererile care așteaptă.
        private readonly object _lacat = new object();
        private volatile bool _oprit;

        private sealed class Cod { public string Provocare, Nume; public bool Folosit; }
        private readonly Dictionary<string, Cod> _coduri = new Dictionary<string, Cod>();
        // bilet → folosit
        private readonly Dictionary<string, bool> _bilete = new Dictionary<string, bool>();

        public Portal(int port, string dosar)
        {
            _port = port;
            _dosar = Path.GetFullPath(dosar);
        }

        public string Adresa => "http://127.0.0.1:" + _port;

        /// <summary>Cât ține cel mult o așteptare lungă.</summary>
        public int AsteptareSecunde { get; set; } = 20;

        public void Porneste()
        {
            _ascultator.Prefixes.Add(Adresa + "/");
            _ascultator.Start();
            new Thread(Asculta) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _oprit = true;
            lock (_lacat) Monitor.PulseAll(_lacat);
            try { _ascultator.Close(); } catch (Exception) { }
        }

        private void Asculta()
        {
            while (!_oprit)
            {
                HttpListenerContext c;
                try { c = _ascultator.GetContext(); }
                catch (Exception) { if (_oprit || !_ascultator.IsListening) return; continue; }
                // Fiecare cerere pe firul ei: o așteptare lungă nu le ține pe celelalte.
                new Thread(() => Serveste(c)) { IsBackground = true }.Start();
            }
        }

        private void Serveste(HttpListenerContext c)
        {
            var r = new Cerere(c);
            try { Ruteaza(r); }
            catch (Gresita g) { try { r.Json(400, Mesaj(g.Message)); } catch (Exception) { } }
            catch (Exception e) { try { r.Json(500, Mesaj("Eroare în portalul de probă: " + e.Message)); } catch (Exception) { } }
            finally { try { c.Response.Close(); } catch (Exception) { } }
        }

        private void Ruteaza(Cerere r)
        {
            string ruta = r.Metoda + " " + r.Cale;
            if (r.Metoda == "GET" && r.Cale.StartsWith("/desktop/")) Fisier(r, r.Cale.Substring(9));
            else if (ruta == "GET /dispozitiv") PaginaDispozitiv(r);
            else if (ruta == "GET /asistent") PaginaAsistent(r);
            else if (ruta == "POST /mobil/conectare") ConectareMobil(r);
            else if (ruta == "POST /api/dispozitiv/cheie-addon") CheieAddon(r);
            else CuCheie(r, ruta);
        }

        // Restul rutelor cer cheia dispozitivului: Authorization: Bearer <cheie>.
        private void CuCheie(Cerere r, string ruta)
        {
            Action<Cerere, Dispozitiv> cuCheie = RutaCuCheie(ruta);
            if (cuCheie == null) { r.Json(404, Mesaj("Nu există " + ruta + " pe portalul de probă.")); return; }
            Dispozitiv d = null;
            string cheie = r.Cheie();
            lock (_lacat) if (cheie != null) _dispozitive.TryGetValue(cheie, out d);
            if (d == null) { r.Json(401, Mesaj("Dispozitivul nu e conectat la cont.")); return; }
            cuCheie(r, d);
        }

        // GET /desktop/<cale>: doar fișiere din dosar, niciodată de deasupra lui.
        private void Fisier(Cerere r, string relativ)
        {
            string cale = null, radacina = _dosar.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try { cale = Path.GetFullPath(Path.Combine(_dosar, relativ.Replace('\\', '/').TrimStart('/'))); } catch (Exception) { }
            if (cale == null || !cale.StartsWith(radacina, StringComparison.Ordinal) || !File.Exists(cale))
                r.Json(404, Mesaj("Fișierul nu există pe portalul de probă."));
            else
                r.Scrie(200, cale.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? TipJson : "application/octet-stream", File.ReadAllBytes(cale));
        }

        // GET /dispozitiv: ține locul omului care confirmă în cont; trimite înapoi la aplicație.
        private void PaginaDispozitiv(Cerere r)
        {
            string provocare = r.Param("provocare"), stare = r.Param("stare");
            if (provocare == null || stare == null) throw new Gresita("Lipsește provocarea sau starea conectării.");
            string cod = Aleator(24);
            lock (_lacat) _coduri[cod] = new Cod { Provocare = provocare, Nume = r.Param("nume") ?? "Dispozitiv fără nume" };
            r.Redirect("ro.brivetro.app://conectare?cod=" + Uri.EscapeDataString(cod) + "&stare=" + Uri.EscapeDataString(stare));
        }

        // POST /mobil/conectare: codul și verificatorul (PKCE) pe cheia dispozitivului.
        private void ConectareMobil(Cerere r)
        {
            var j = r.Corp();
            string cod = Text(j, "cod"), verificator = Text(j, "verificator"), cheie = null;
            lock (_lacat)
            {
                Cod c;
                if (cod != null && verificator != null && _coduri.TryGetValue(cod, out c)
                    && !c.Folosit && Provocare(verificator) == c.Provocare)
                {
                    c.Folosit = true;
                    cheie = Aleator(32);
                    _dispozitive[cheie] = new Dispozitiv { Cheie = cheie, Nume = c.Nume };
                }
            }
            if (cheie == null) throw new Gresita("Codul de conectare nu e bun, e folosit sau nu se potrivește cu verificatorul.");
            // Cheia se vede în consolă, ca o comandă să poată fi trimisă dispozitivului (README).
            Console.WriteLine("dispozitiv conectat: " + cheie);
            r.Json(200, Obiect("jeton", cheie));
        }

        // POST /api/dispozitiv/cheie-addon: biletul, o singură dată, pe cheia mx_.
        private void CheieAddon(Cerere r)
        {
            string bilet = Text(r.Corp(), "bilet");
            bool bun = false;
            lock (_lacat) if (bilet != null && _bilete.TryGetValue(bilet, out bool folosit) && !folosit) _bilete[bilet] = bun = true;
            if (!bun) throw new Gresita("Biletul nu e bun sau a fost folosit.");
            r.Json(200, Obiect("cheie", "mx_" + Aleator(24)));
        }

        // ---------------------------------------------------------------- unelte

        private static string Aleator(int octeti)
        {
            var b = new byte[octeti];
            Rng.GetBytes(b);
            return B64Url(b);
        }

        private static string Provocare(string verificator)
        {
            using (var sha = SHA256.Create())
                return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verificator)));
        }

        private static string B64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static Dictionary<string, object> Obiect(params object[] perechi)
        {
            var o = new Dictionary<string, object>();
            for (int i = 0; i + 1 < perechi.Length; i += 2) o[(string)perechi[i]] = perechi[i + 1];
            return o;
        }

        private static Dictionary<string, object> Mesaj(string text) => Obiect("mesaj", text);

        private static string Text(Dictionary<string, object> j, string k) =>
            j.TryGetValue(k, out object v) ? v as string : null;

        private static JavaScriptSerializer Serializator() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>Cerere greșită: se răspunde 400 cu mesajul ei.</summary>
        private sealed class Gresita : Exception { public Gresita(string mesaj) : base(mesaj) { } }

        /// <summary>O cerere: metoda, calea, interogarea, corpul JSON și răspunsul.</summary>
        private sealed class Cerere
        {
            private readonly HttpListenerContext _c;
            private readonly Dictionary<string, string> _interogare = new Dictionary<string, string>();
            public readonly string Metoda, Cale;

            public Cerere(HttpListenerContext c)
            {
                _c = c;
                Metoda = c.Request.HttpMethod.ToUpperInvariant();
                string brut = c.Request.RawUrl ?? "/";
                if (!brut.StartsWith("/")) brut = c.Request.Url.PathAndQuery;
                int q = brut.IndexOf('?');
                Cale = Uri.UnescapeDataString(q < 0 ? brut : brut.Substring(0, q));
                foreach (string parte in q < 0 ? new string[0] : brut.Substring(q + 1).Split('&'))
                {
                    int i = parte.IndexOf('=');
                    if (i > 0) _interogare[parte.Substring(0, i)] = Uri.UnescapeDataString(parte.Substring(i + 1).Replace('+', ' '));
                }
            }

            /// <summary>Parametrul din interogare, sau null dacă lipsește ori e gol.</summary>
            public string Param(string nume) => _interogare.TryGetValue(nume, out string v) && v.Length > 0 ? v : null;

            public string Cheie()
            {
                string a = _c.Request.Headers["Authorization"];
                return a != null && a.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? a.Substring(7).Trim() : null;
            }

            /// <summary>Corpul ca obiect JSON; altceva e cerere greșită.</summary>
            public Dictionary<string, object> Corp()
            {
                string text;
                using (var citit = new StreamReader(_c.Request.InputStream, Encoding.UTF8)) text = citit.ReadToEnd();
                object o = null;
                try { o = Serializator().DeserializeObject(text); } catch (ArgumentException) { }
                return o as Dictionary<string, object> ?? throw new Gresita("Corpul cererii nu e un obiect JSON.");
            }

            public void Json(int cod, object valoare) => JsonBrut(cod, Serializator().Serialize(valoare));

            public void JsonBrut(int cod, string json) => Scrie(cod, TipJson, Encoding.UTF8.GetBytes(json));

            public void Scrie(int cod, string tip, byte[] octeti)
            {
                var rs = _c.Response;
                rs.StatusCode = cod;
                if (tip != null) rs.ContentType = tip;
                if (cod == 204) return;
                rs.ContentLength64 = octeti.Length;
                rs.OutputStream.Write(octeti, 0, octeti.Length);
            }

            public void Redirect(string adresa)
            {
                _c.Response.RedirectLocation = adresa;
                Scrie(302, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(adresa));
            }
        }

        private static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("folosire: Portal.exe PORT DOSAR");
                return 2;
            }
            var portal = new Portal(port, args[1]);
            portal.Porneste();
            Console.WriteLine("portal de proba pe " + portal.Adresa + ", fisiere din " + args[1]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
