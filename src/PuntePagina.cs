/*
 * Packs a question's text and attached files into a JSON request and hands it to the chat page in
 * a WebView2 control. Cerere builds the string, and TrimiteAsync waits for the page and calls its
 * receiving function.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace BriveTro.Desktop
{
    /// <summary>„Întreabă rapid": text + fișiere trimise în pagina chatului principal.
    /// Fiecare fișier rămâne în forma lui nativă.</summary>
    internal static class PuntePagina
    {
        public const int MaxText = 20000;

        /// <summary>JSON-ul care ajunge în pagina chatului. Fișierele merg în base64 ca text.</summary>
        public static string Cerere(bool noua, string text, bool trimite,
            System.Collections.Generic.IEnumerable<Fisier> fisiere)
        {
            text ??= "";
            // Text beyond MaxText characters is cut to the first 20000; a null text or a null file
            // list becomes empty.
            if (text.Length > MaxText) text = text.Substring(0, MaxText);
            var j = new JsonScriitor().Obiect().Bool("noua", noua).Text("text", text)
                .Bool("trimite", trimite).Cheie("fisiere").Lista();
            // Base64 makes each file about a third larger: every 3 bytes become 4 characters.
            foreach (var f in fisiere ?? Array.Empty<Fisier>())
                j.Obiect().Text("nume", f.Nume).Text("tip", f.Tip)
                    .Text("base64", Convert.ToBase64String(f.Octeti)).GataObiect();
            return j.GataLista().GataObiect().ToString();
        }

        /// <summary>Așteaptă ca pagina punte să fie încărcată (≤ 20 s), apoi livrează.</summary>
        public static async Task<bool> TrimiteAsync(CoreWebView2 w, string cerere, string prefix)
        {
            // 80 rounds of 250 ms make the 20 s limit. The page counts as ready only when Source
            // starts with prefix and daltelorPrimeste exists, and a failed probe counts as not
            // ready.
            for (var i = 0; i < 80; i++)
            {
                if (w == null)
                    return false;
                if (w.Source != null && w.Source.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    string pregatit;
                    try { pregatit = await w.ExecuteScriptAsync("typeof window.daltelorPrimeste==='function'"); }
                    catch (Exception) { pregatit = ""; }
                    // ExecuteScriptAsync returns its result as JSON, so a boolean true arrives as
                    // the text true.
                    if (pregatit == "true")
                    {
                        // The request goes in as an object literal; void 0 makes the script's
                        // result undefined, whatever daltelorPrimeste returns.
                        await w.ExecuteScriptAsync("window.daltelorPrimeste(" + cerere + ");void 0");
                        Jurnal.Scrie("intrebare-rapida: trimisa in chat (" + cerere.Length / 1024 + " KB)");
                        return true;
                    }
                }
                await Task.Delay(250);
            }
            Jurnal.Scrie("intrebare-rapida: pagina chatului n-a fost gata in 20 s");
            return false;
        }

        public sealed class Fisier
        {
            public string Nume;
            public string Tip;
            public byte[] Octeti;
        }
    }
}
