// Mobil.cs - a stand-in, for tests and trial runs, for the program's web servers (the public
// site, the account portal and the /mobil server), bound to 127.0.0.1. This part: the calls
// made with the device key, the agent's queue and the chat's side of it (/proba/...).
using System;
using System.Collections.Generic;
using System.Threading;

namespace BriveTro.Portal
{
    public sealed partial class Portal
    {
        private sealed class Dispozitiv
        {
            public string Cheie, Nume;
            public bool Revocat;
            public readonly Queue<Dictionary<string, object>> Mesaje = new Queue<Dictionary<string, object>>();
        }

        private sealed class Comanda { public Dispozitiv Al; public bool Gata; public object Rezultat; }

        // cheie → dispozitiv; id → comanda
        private readonly Dictionary<string, Dispozitiv> _dispozitive = new Dictionary<string, Dispozitiv>();
        private readonly Dictionary<string, Comanda> _comenzi = new Dictionary<string, Comanda>();

        // Rutele care cer cheia; null pentru o rută necunoscută.
        private Action<Cerere, Dispozitiv> RutaCuCheie(string ruta)
        {
            switch (ruta)
            {
                case "GET /mobil/eu": return (r, d) => r.Json(200, Obiect("dispozitiv", Obiect("nume", d.Nume)));
                case "POST /mobil/jeton-asistent":
                    return (r, d) => r.Json(200, Obiect("jeton", Aleator(32), "expira", DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 600));
                case "POST /mobil/bilet-cheie": return (r, d) => r.Json(200, Obiect("bilet", BiletNou()));
                case "POST /mobil/deconectare": return Deconectare;
                case "GET /mobil/agent/urmatoarea": return Urmatoarea;
                case "POST /mobil/agent/rezultat": return RezultatAgent;
                case "POST /proba/comanda": return ProbaComanda;
                case "GET /proba/rezultat": return ProbaRezultat;
                case "POST /proba/raspuns": return ProbaRaspuns;
                default: return null;
            }
        }

        private string BiletNou()
        {
            string bilet = Aleator(32);
            lock (_lacat) _bilete[bilet] = false;
            return bilet;
        }

        private void Deconectare(Cerere r, Dispozitiv d)
        {
            lock (_lacat)
            {
                d.Revocat = true;
                _dispozitive.Remove(d.Cheie);
                Monitor.PulseAll(_lacat);
            }
            r.Json(200, Obiect());
        }

        // GET /mobil/agent/urmatoarea: așteptarea lungă a agentului, mesajele doar ale acestei chei.
        private void Urmatoarea(Cerere r, Dispozitiv d)
        {
            Dictionary<string, object> mesaj = null;
            bool revocat;
            lock (_lacat)
            {
                Asteapta(() => d.Mesaje.Count > 0 || d.Revocat);
                revocat = d.Revocat;
                if (!revocat && d.Mesaje.Count > 0) mesaj = d.Mesaje.Dequeue();
            }
            if (revocat) r.Json(401, Mesaj("Dispozitivul nu e conectat la cont."));
            else if (mesaj == null) r.Scrie(204, null, new byte[0]);
            else r.Json(200, mesaj);
        }

        // POST /mobil/agent/rezultat: {id, rezultat} pentru o comandă a acestei chei.
        private void RezultatAgent(Cerere r, Dispozitiv d)
        {
            var j = r.Corp();
            if (!j.ContainsKey("rezultat")) throw new Gresita("Lipsește rezultatul.");
            string id = Convert.ToString(j.TryGetValue("id", out object v) ? v : null);
            Comanda c = null;
            lock (_lacat)
            {
                if (id == null || !_comenzi.TryGetValue(id, out c) || c.Al != d) c = null;
                else { c.Rezultat = j["rezultat"]; c.Gata = true; Monitor.PulseAll(_lacat); }
            }
            if (c != null) r.Json(200, Obiect());
            else r.Json(404, Mesaj("Nu există comanda " + id + " pentru acest dispozitiv."));
        }

        // POST /proba/comanda: partea chatului; pune o comandă în coada dispozitivului.
        private void ProbaComanda(Cerere r, Dispozitiv d)
        {
            var j = r.Corp();
            string comanda = Text(j, "comanda");
            if (string.IsNullOrEmpty(comanda)) throw new Gresita("Lipsește numele comenzii.");
            object argumente = j.TryGetValue("argumente", out object a) && a != null ? a : Obiect();
            if (!(argumente is Dictionary<string, object>)) throw new Gresita("Argumentele trebuie să fie un obiect JSON.");
            string id = Aleator(12);
            lock (_lacat)
            {
                _comenzi[id] = new Comanda { Al = d };
                d.Mesaje.Enqueue(Obiect("tip", "comanda", "id", id, "comanda", comanda, "argumente", argumente));
                Monitor.PulseAll(_lacat);
            }
            r.Json(200, Obiect("id", id));
        }

        // GET /proba/rezultat?id=: așteaptă rezultatul; 202 {} dacă n-a venit încă.
        private void ProbaRezultat(Cerere r, Dispozitiv d)
        {
            string id = r.Param("id");
            Comanda c = null;
            bool gata = false;
            lock (_lacat)
            {
                if (id == null || !_comenzi.TryGetValue(id, out c) || c.Al != d) c = null;
                else gata = Asteapta(() => c.Gata);
            }
            if (c == null) r.Json(404, Mesaj("Nu există comanda " + id + " pentru acest dispozitiv."));
            else if (gata) r.JsonBrut(200, Serializator().Serialize(c.Rezultat));
            else r.Json(202, Obiect());
        }

        // POST /proba/raspuns: anunță agentului că un răspuns din chat e gata.
        private void ProbaRaspuns(Cerere r, Dispozitiv d)
        {
            var j = r.Corp();
            string titlu = Text(j, "titlu"), text = Text(j, "text");
            if (titlu == null || text == null) throw new Gresita("Lipsește titlul sau textul răspunsului.");
            int conv;
            try { conv = j.TryGetValue("conv", out object v) && v != null ? Convert.ToInt32(v) : 0; }
            catch (Exception) { throw new Gresita("Conversația (conv) trebuie să fie un număr întreg."); }
            lock (_lacat)
            {
                d.Mesaje.Enqueue(Obiect("tip", "raspuns", "titlu", titlu, "text", text, "conv", conv));
                Monitor.PulseAll(_lacat);
            }
            r.Json(200, Obiect());
        }

        // Sub lacăt: așteaptă până e gata condiția, cel mult AsteptareSecunde.
        private bool Asteapta(Func<bool> gata)
        {
            DateTime termen = DateTime.UtcNow.AddSeconds(AsteptareSecunde);
            while (!gata() && !_oprit)
            {
                TimeSpan rest = termen - DateTime.UtcNow;
                if (rest <= TimeSpan.Zero) break;
                Monitor.Wait(_lacat, rest);
            }
            return gata();
        }
    }
}
