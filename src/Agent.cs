using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Comenzile din chat ajung la calculator: un fir în fundal cere serverului următoarea
    /// comandă (așteptare lungă), o rulează și trimite rezultatul înapoi. Pornirea și închiderea
    /// programelor merg doar cu „Permite comenzi din chat” bifat în meniul din tavă.
    /// </summary>
    internal static class Agent
    {
        // Lângă celelalte setări ale programului din HKCU.
        private const string CheieSetari = @"Software\BriveTro";
        private const string NumePermise = "ComenziDinChat";
        private static readonly TimeSpan Pauza = TimeSpan.FromSeconds(2);
        // Fiecare pornire are numărul ei: un fir vechi se oprește după cererea pe care o are în zbor.
        private static int _generatie;

        /// <summary>Un anunț lângă ceas (fișier luat, add-on instalat).</summary>
        public static event Action<string> Anunta;
        /// <summary>Un răspuns din chat e gata: titlu, text, conversația.</summary>
        public static event Action<string, string, int> AnuntaRaspuns;

        public static bool Permise
        {
            get
            {
                using (var k = Registry.CurrentUser.OpenSubKey(CheieSetari))
                    return k?.GetValue(NumePermise) is int v && v == 1;
            }
            set
            {
                try
                {
                    using (var k = Registry.CurrentUser.CreateSubKey(CheieSetari))
                        k.SetValue(NumePermise, value ? 1 : 0, RegistryValueKind.DWord);
                    Jurnal.Scrie("agent: comenzile din chat " + (value ? "permise" : "oprite"));
                }
                catch (Exception ex) { Jurnal.Eroare("agent.permise", ex); }
            }
        }

        public static void Porneste()
        {
            int generatie = Interlocked.Increment(ref _generatie);
            new Thread(() => Bucla(generatie)) { IsBackground = true, Name = "brivetro-agent" }.Start();
        }

        public static void Opreste() => Interlocked.Increment(ref _generatie);

        private static void Bucla(int generatie)
        {
            string respinsa = null;
            while (generatie == _generatie)
            {
                try
                {
                    // Fără cheie, sau cu cheia respinsă deja (401), nu se întreabă serverul: CuJeton ar anunța din nou deconectarea.
                    string cheie = Cheie.Dispozitiv;
                    if (cheie.Length == 0 || cheie == respinsa) { Thread.Sleep(Pauza); continue; }
                    var r = Api.CuJeton("GET", "/mobil/agent/urmatoarea", null).GetAwaiter().GetResult();
                    if (r.Cod == 401) respinsa = cheie;
                    // 204: așteptarea lungă s-a terminat fără nimic, se întreabă din nou.
                    if (r.Cod == 204) continue;
                    if (r.Cod != 200) { Thread.Sleep(Pauza); continue; }
                    var mesaj = JsonCititor.Obiect(r.Corp);
                    if (JsonCititor.Text(mesaj, "tip") == "raspuns")
                    {
                        AnuntaRaspuns?.Invoke(JsonCititor.Text(mesaj, "titlu"), JsonCititor.Text(mesaj, "text"), JsonCititor.Intreg(mesaj, "conv") ?? 0);
                        continue;
                    }
                    string comanda = JsonCititor.Text(mesaj, "comanda");
                    var argumente = mesaj.TryGetValue("argumente", out var a) ? a as Dictionary<string, object> : null;
                    string rezultat;
                    try { rezultat = Ruleaza(comanda, argumente ?? new Dictionary<string, object>()); }
                    catch (Exception ex) { Jurnal.Eroare("agent." + comanda, ex); rezultat = Rez(false, "Comanda n-a mers pe calculator: " + ex.Message); }
                    Api.CuJeton("POST", "/mobil/agent/rezultat",
                        "{\"id\":" + JsonScriitor.SirJson(JsonCititor.Text(mesaj, "id")) + ",\"rezultat\":" + rezultat + "}").GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    Jurnal.Eroare("agent", ex);
                    Thread.Sleep(Pauza);
                }
            }
        }

        /// <summary>Rulează o comandă și întoarce rezultatul ca JSON.</summary>
        private static string Ruleaza(string comanda, Dictionary<string, object> a)
        {
            Jurnal.Scrie("agent: comanda " + comanda);
            switch (comanda)
            {
                case "programe":
                    var programe = new JsonScriitor().Obiect().Cheie("programe").Lista();
                    foreach (var c in Programe.Gaseste())
                        programe.Obiect().Text("fel", c.Fel).Intreg("an", c.An).Text("nume", c.Nume).Text("loc", c.Loc ?? "")
                            .Bool("suportat", c.Suportat).Bool("addon", c.AddonGasit).Text("unde", c.Unde).GataObiect();
                    return programe.GataLista().GataObiect().ToString();
                case "proiecte":
                    var proiecte = new JsonScriitor().Obiect().Cheie("proiecte").Lista();
                    foreach (var p in Comenzi.ProiecteRecente())
                        proiecte.Obiect().Text("id", p.Item1).Text("nume", p.Item2).Text("fel", p.Item3)
                            .Text("data", p.Item4.ToString("yyyy-MM-dd HH:mm")).GataObiect();
                    return proiecte.GataLista().GataObiect().ToString();
                case "porneste":
                case "inchide":
                    if (!Permise)
                        return Rez(false, "Pornirea și închiderea programelor din chat sunt oprite. Se pornesc din iconița Brivetro de lângă ceas: „Permite comenzi din chat”.");
                    var prg = Program(a);
                    if (prg == null) return Rez(false, "Nu găsesc programul cerut pe calculator.");
                    return Scrie(comanda == "porneste" ? Comenzi.Porneste(prg, JsonCititor.Text(a, "proiect")) : Comenzi.Inchide(prg));
                case "ecran":
                    var ecran = Program(a);
                    if (ecran == null) return Rez(false, "Nu găsesc programul cerut pe calculator.");
                    var jpeg = Comenzi.Ecran(ecran, out string motiv);
                    return jpeg == null ? Rez(false, motiv)
                        : new JsonScriitor().Obiect().Bool("ok", true).Text("jpeg", Convert.ToBase64String(jpeg)).GataObiect().ToString();
                case "instaleaza":
                    var addon = Program(a);
                    if (addon == null) return Rez(false, "Nu găsesc programul cerut pe calculator.");
                    return Scrie(AddOnuri.InstaleazaDeLaDistantaAsync(addon, gata => Anunta?.Invoke(gata)).GetAwaiter().GetResult());
                case "cauta":
                    var filtre = a.TryGetValue("filtre", out var f) && f is List<object> l ? l.OfType<string>().ToArray() : new string[0];
                    return DosarePermise.Cauta(JsonCititor.Text(a, "text"), filtre);
                case "listeaza":
                    return DosarePermise.Listeaza(JsonCititor.Text(a, "id"));
                case "ia":
                    string cale = DosarePermise.CaleFisier(JsonCititor.Text(a, "id"));
                    if (cale == null) return Rez(false, "Fișierul nu mai e într-un dosar pe care Brivetro îl poate citi.");
                    var octeti = File.ReadAllBytes(cale);
                    Anunta?.Invoke("Brivetro a luat " + Path.GetFileName(cale) + " pentru chat.");
                    return new JsonScriitor().Obiect().Bool("ok", true).Text("nume", Path.GetFileName(cale))
                        .Text("base64", Convert.ToBase64String(octeti)).GataObiect().ToString();
                case "stare":
                    return new JsonScriitor().Obiect().Text("versiune", Config.Versiune).Bool("actualizare_gata", Actualizare.EGata)
                        .Text("versiune_gata", Actualizare.VersiuneaGata ?? "").GataObiect().ToString();
                default:
                    return Rez(false, "Comandă necunoscută: " + comanda);
            }
        }

        // Programul numit de fel și an, cum îl listează Programe.Gaseste.
        private static ProgramCad Program(Dictionary<string, object> a) =>
            Programe.Gaseste().FirstOrDefault(p => p.Fel == JsonCititor.Text(a, "fel") && p.An == JsonCititor.Intreg(a, "an"));

        private static string Rez(bool ok, string mesaj) => new JsonScriitor().Obiect().Bool("ok", ok).Text("mesaj", mesaj).GataObiect().ToString();

        // Dicționarele {ok, mesaj, ...} din Comenzi și AddOnuri, ca JSON.
        private static string Scrie(Dictionary<string, object> d)
        {
            var j = new JsonScriitor().Obiect();
            foreach (var kv in d)
            {
                if (kv.Value is bool b) j.Bool(kv.Key, b);
                else if (kv.Value is int n) j.Intreg(kv.Key, n);
                else j.Text(kv.Key, kv.Value?.ToString());
            }
            return j.GataObiect().ToString();
        }
    }
}
