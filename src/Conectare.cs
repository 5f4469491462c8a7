/*
 * Links this computer to an account through a browser round trip with a one-time code.
 * PornesteAsync creates a verifier and a state, opens the portal with the hashed challenge and
 * waits. AdresaPrimita receives the return address through the app's URL protocol and completes
 * the wait with the result of SchimbaAsync. That method checks the state, trades code and verifier
 * for a device token and stores it through Cheie. The static fields are shared, so each new
 * attempt replaces the previous one. IaCheiaAddonAsync later uses the token to fetch the extension
 * key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Conectarea calculatorului: platforma „windows” în adresa portalului; browserul se
    /// întoarce la <c>ro.brivetro.app</c>, iar adresa ajunge aici (<see cref="AdresaPrimita"/>).
    /// </summary>
    internal static class Conectare
    {
        /// <summary>
        /// Set by PornesteAsync and read by SchimbaAsync.
        /// </summary>
        private static string _verificator;
        private static string _stare;
        private static TaskCompletionSource<string> _asteptare;

        /// <summary>Returnează "" dacă merge; altfel motivul, întors de portal sau de mine.</summary>
        public static async Task<string> PornesteAsync()
        {
            // 48 random bytes give a 64-character verifier and 24 bytes a 32-character state.
            // Neither has padding, since both counts divide by 3.
            _verificator = Aleator(48);
            _stare = Aleator(24);
            // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
            // pool thread that calls TrySetResult.
            _asteptare = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Config.Portal + "/dispozitiv?provocare=" + Provocare(_verificator)
                + "&stare=" + _stare + "&nume=" + Uri.EscapeDataString(NumeCalculator()) + "&platforma=windows")
            { UseShellExecute = true });

            // Se așteaptă adresa de întoarcere, cel mult 10 minute.
            if (await Task.WhenAny(_asteptare.Task, Task.Delay(TimeSpan.FromMinutes(10))) != _asteptare.Task)
                return "Conectarea a expirat. Pornește-o din nou.";
            // The task is already complete here. Its value is the empty string on success, or the
            // message to show.
            return await _asteptare.Task;
        }

        /// <summary>Adresa primită la întoarcerea din browser, prin protocolul ro.brivetro.app.</summary>
        public static void AdresaPrimita(string adresa)
        {
            // Copied to a local so a newer attempt replacing the field cannot redirect this
            // result.
            var pornita = _asteptare;
            // O adresă fără conectare pornită: nu schimb nimic, nu șterg nimic.
            if (pornita == null || pornita.Task.IsCompleted)
            {
                Jurnal.Scrie("conectare: adresa primita fara o conectare pornita");
                return;
            }
            // The exchange runs off the calling thread. TrySetResult makes a second address for
            // the same attempt harmless; an exchange that throws also ends the attempt.
            Task.Run(async () =>
            {
                try { pornita.TrySetResult(await SchimbaAsync(adresa)); }
                catch (Exception ex) { Jurnal.Eroare("conectare", ex); pornita.TrySetResult("Conectarea n-a mers. Pornește-o din nou."); }
            });
        }

        private static async Task<string> SchimbaAsync(string adresa)
        {
            Uri u;
            // Only absolute addresses with the app's own scheme are accepted.
            if (!Uri.TryCreate(adresa, UriKind.Absolute, out u)
                || !string.Equals(u.Scheme, "ro.brivetro.app", StringComparison.OrdinalIgnoreCase))
                return "Adresa de conectare nu e a aplicației Brivetro.";

            Tuple<string, string> q = Interogare(u.Query);
            string cod = q.Item1, stare = q.Item2;
            // The state must equal the one sent in this attempt. After an exchange _stare is null,
            // so a replayed address no longer matches.
            if (string.IsNullOrEmpty(cod) || stare != _stare)
                return "Conectarea nu se potrivește cu cea pornită din aplicație. Pornește-o din nou.";

            var corp = new JsonScriitor().Obiect()
                .Text("cod", cod).Text("verificator", _verificator).Text("versiune", Config.Versiune)
                .GataObiect().ToString();
            // Cleared before the request, so this verifier goes out once even if the request
            // fails.
            _verificator = _stare = null;

            Api.Raspuns r = await Api.FaraJeton("POST", Config.Mcp + "/mobil/conectare", corp);
            if (r.Cod != 200)
            {
                Jurnal.Scrie("conectare: /mobil/conectare a raspuns " + r.Cod);
                // Code 0 is treated as no answer from the server. Other codes show the server's
                // own message when the body carries one.
                return r.Cod == 0 ? "Nu ajung la brivetro.ro. Verifică internetul și încearcă din nou."
                                  : MesajDin(r.Corp, "Conectarea n-a mers. Pornește-o din nou.");
            }
            string jeton = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "jeton");
            // Success needs both a token in the reply and a successful Credential Manager write.
            if (string.IsNullOrEmpty(jeton) || !Cheie.ScrieDispozitiv(jeton))
                return "Windows n-a putut păstra conectarea (Credential Manager).";

            Jurnal.Scrie("conectare: calculatorul e conectat");
            return "";
        }

        /// <summary>
        /// Cheia Brivetro din cont, în Credential Manager: biletul luat cu jetonul se schimbă
        /// la portal pe cheie.
        /// </summary>
        public static async Task<string> IaCheiaAddonAsync()
        {
            // Step one uses the stored device token to get a ticket. Step two trades that ticket
            // at the portal, without the token, for the key.
            Api.Raspuns r = await Api.CuJeton("POST", "/mobil/bilet-cheie", "{}");
            if (r.Cod != 200)
                return r.Cod == 0 ? "Nu ajung la brivetro.ro." : MesajDin(r.Corp, "Calculatorul nu e conectat la cont.");
            string bilet = JsonCititor.Text(JsonCititor.Obiect(r.Corp), "bilet");

            string corp = new JsonScriitor().Obiect().Text("bilet", bilet).GataObiect().ToString();
            Api.Raspuns c = await Api.FaraJeton("POST", Config.Portal + "/api/dispozitiv/cheie-addon", corp);
            if (c.Cod != 200)
            {
                Jurnal.Scrie("cheie-addon: portalul a raspuns " + c.Cod);
                return c.Cod == 0 ? "Nu ajung la brivetro.ro." : MesajDin(c.Corp, "Cheia nu s-a putut lua din cont.");
            }
            string cheia = JsonCititor.Text(JsonCititor.Obiect(c.Corp), "cheie");
            // Only a value starting with 'mx_' is stored. Anything else gets the same message as a
            // failed write.
            if (!cheia.StartsWith("mx_") || !Cheie.ScrieCheieAddon(cheia))
                return "Windows n-a putut păstra cheia (Credential Manager).";

            Jurnal.Scrie("cheie-addon: cheia contului e pe calculator");
            return "";
        }

        public static string MesajDin(string json, string implicit_)
        {
            // Falls back to the default when the body does not parse (FormatException) or has no
            // non-empty mesaj.
            try
            {
                string m = JsonCititor.Text(JsonCititor.Obiect(json), "mesaj");
                return string.IsNullOrEmpty(m) ? implicit_ : m;
            }
            catch (FormatException) { return implicit_; }
        }

        private static string NumeCalculator()
        {
            string n = Environment.MachineName;
            // Example: machine DESK1 is sent as 'Windows · DESK1'.
            return string.IsNullOrWhiteSpace(n) ? "Calculator Windows" : "Windows · " + n;
        }

        private static Tuple<string, string> Interogare(string q)
        {
            string cod = null, stare = null;
            foreach (string parte in (q ?? "").TrimStart('?').Split('&'))
            {
                int i = parte.IndexOf('=');
                if (i <= 0) continue;
                // '+' becomes a space before percent-decoding. Parts with no key or no '=' are
                // skipped, other keys are ignored, and a repeated key keeps its last value.
                string k = parte.Substring(0, i), v = Uri.UnescapeDataString(parte.Substring(i + 1).Replace('+', ' '));
                if (k == "cod") cod = v; else if (k == "stare") stare = v;
            }
            return Tuple.Create(cod, stare);
        }

        private static string Aleator(int octeti)
        {
            var b = new byte[octeti];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return B64Url(b);
        }

        private static string Provocare(string verificator)
        {
            // SHA-256 of the ASCII verifier in unpadded base64url: 32 bytes give 43 characters,
            // the S256 challenge form of PKCE.
            using (var sha = SHA256.Create())
                return B64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verificator)));
        }

        private static string B64Url(byte[] b) =>
            Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
