using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace BriveTro.Desktop
{
    /// <summary>Proba dedicată pentru funcția „întreabă Brivetro": fotografiază ce e pe ecran, trimite
    /// captura și un text către o pagină de test și verifică ce a ajuns acolo.
    ///
    /// Rulează, se închide singură și scrie raport.json în dosarul primit.</summary>
    internal static class ProbaIntrebare
    {
        /// <summary>Pagina din spatele probei — un fișier local, fără server.</summary>
        private const string Pagina = @"<!doctype html><meta charset='utf-8'><title>proba</title>
<body style='font:14px sans-serif;margin:0;height:100vh'><div id='z' style='height:100%'>proba daltelorPrimeste</div>
<script>
window.__primit=null;window.__drop=null;
// functia apare abia dupa 1,5 s: aplicatia trebuie sa o astepte
setTimeout(function(){window.daltelorPrimeste=function(o){
  var f=(o.fisiere||[]).map(function(x){var b=atob(x.base64);return {nume:x.nume,tip:x.tip,octeti:b.length,
    inceput:(b.charCodeAt(0).toString(16)+b.charCodeAt(1).toString(16)+b.charCodeAt(2).toString(16))};});
  window.__primit={noua:o.noua,text:o.text,trimite:o.trimite,fisiere:f};return Promise.resolve(true);};},1500);
document.addEventListener('dragover',function(e){e.preventDefault();});
document.addEventListener('drop',function(e){e.preventDefault();
  window.__drop=Array.prototype.map.call(e.dataTransfer.files,function(f){return f.name+':'+f.size;});});
</script>";

        private const ushort VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SPACE = 0x20;

        public static int Ruleaza(string dosar)
        {
            Directory.CreateDirectory(dosar);
            // Explicit shutdown keeps the app alive while the async steps run, and no window is
            // open during the hotkey and capture steps before the test window appears.
            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

            // Raportul se scrie și atunci când proba cade cu o excepție.
            var raport = new StringBuilder("{");
            app.Startup += async (s, e) =>
            {
                // Any exception from the steps is folded into the report so raport.json is still
                // written and stays valid JSON.
                try { await Pasi(dosar, raport); }
                catch (Exception ex) { raport.Append("\"exceptie\":").Append(JsonScriitor.SirJson(ex.ToString())).Append(','); }
                // Every earlier field ends with a comma, so this closing field keeps the object
                // well formed, even when no step ran.
                raport.Append("\"gata\":true}");
                File.WriteAllText(Path.Combine(dosar, "raport.json"), raport.ToString(), new UTF8Encoding(false));
                app.Shutdown();
            };
            return app.Run();
        }

        private static void Camp(StringBuilder r, string k, string v)
        {
            r.Append(JsonScriitor.SirJson(k)).Append(':').Append(JsonScriitor.SirJson(v)).Append(',');
        }

        private static async Task Pasi(string dosar, StringBuilder r)
        {
            // Intrările sintetice (mouse și taste) rulează doar cu DALTELOR_PROBA_INTRARI=1.
            bool intrari = Environment.GetEnvironmentVariable("DALTELOR_PROBA_INTRARI") == "1";

            // 1 — scurtătura: înregistrată și apăsată, nu doar înregistrată. Numără apăsările.
            int apasari = 0;
            Camp(r, "scurtatura_inregistrata", Scurtatura.Inregistreaza(() => apasari++).ToString());
            if (intrari && Scurtatura.Activa)
            {
                // Keys go down in order and come up in reverse, which the hotkey needs to see as
                // one chord.
                Tastele(new ushort[] { VK_CONTROL, VK_MENU, VK_SPACE }); // Ctrl+Alt+Space
                // Waits up to 20 × 100 ms = 2 s for the hotkey callback, stopping early on the
                // first press.
                for (int i = 0; i < 20 && apasari == 0; i++) await Task.Delay(100);
                Camp(r, "scurtatura_apasata", apasari.ToString());
            }

            // 2 — captura ecranului real, cu timpul ei.
            var t0 = DateTime.UtcNow;
            var ecran = await Task.Run(() => Captura.EcranulCursorului());
            double ms = (DateTime.UtcNow - t0).TotalMilliseconds;
            Task<byte[]> jpeg = null;
            if (ecran != null)
            {
                Camp(r, "captura", ecran.Width + "x" + ecran.Height + " in " + Math.Round(ms) + " ms");
                // The bitmap is disposed inside the task once encoded, and the same task is reused
                // below, so the encoding runs only once.
                jpeg = Task.Run(() => { using (ecran) return Captura.Jpeg(ecran); });
                var octetiJpeg = await jpeg;
                File.WriteAllBytes(Path.Combine(dosar, "ecran.jpg"), octetiJpeg);
                Camp(r, "jpeg_octeti", octetiJpeg.Length.ToString());
            }
            else Camp(r, "captura", "NULL");

            // Caseta, desenată de două ori: fără text și cu o întrebare.
            await IntrebareRapida.DeseneazaProba(jpeg, Path.Combine(dosar, "caseta.png"), false, "");
            await IntrebareRapida.DeseneazaProba(jpeg, Path.Combine(dosar, "caseta-ecran.png"), true,
                "Ce normativ se aplică pentru scara din captura asta?");
            Camp(r, "caseta", "desenata");

            // 3 — pagina de test, încărcată dintr-un fișier local.
            var html = Path.Combine(dosar, "proba-pagina.html");
            File.WriteAllText(html, Pagina, new UTF8Encoding(false));

            var fereastra = new Window { Title = "proba daltelorPrimeste", Width = 600, Height = 420, Left = 420, Top = 120,
                Topmost = true, WindowStartupLocation = WindowStartupLocation.Manual };
            var web = new Microsoft.Web.WebView2.Wpf.WebView2();
            fereastra.Content = web;
            fereastra.Show();
            // A separate user data folder under temp keeps the test's WebView2 profile apart from
            // the app's own.
            var mediu = await CoreWebView2Environment.CreateAsync(null,
                Path.Combine(Path.GetTempPath(), "BriveTro-proba-webview"));
            await web.EnsureCoreWebView2Async(mediu);
            web.AllowExternalDrop = true;
            var incarcata = new TaskCompletionSource<bool>();
            web.CoreWebView2.NavigationCompleted += (s, e) => incarcata.TrySetResult(e.IsSuccess);
            string adresa = new Uri(html).AbsoluteUri;
            web.CoreWebView2.Navigate(adresa);
            // Sending before navigation finishes would reach an empty page, so this waits for
            // NavigationCompleted.
            await incarcata.Task;

            var fisiere = new List<PuntePagina.Fisier>();
            if (jpeg != null) fisiere.Add(new PuntePagina.Fisier { Nume = Captura.Nume(), Tip = "image/jpeg", Octeti = await jpeg });

            // The text mixes typographic quotes, diacritics, escaped quotes, a backslash, a
            // newline and a closing script tag, so any escaping slip shows up as text_identic
            // false.
            string text = "Probă: „diacritice” ăîșțâ \"ghilimele\" \\ backslash\nrând nou </script>";
            string cerere = await Task.Run(() => PuntePagina.Cerere(true, text, true, fisiere));

            // 4 — trimiterea. Textul se citește înapoi din pagină, ca să se vadă că a ajuns identic.
            t0 = DateTime.UtcNow;
            // The page defines daltelorPrimeste only after 1.5 s, so this reports whether the send
            // waited for it and how long it took.
            bool ok = await PuntePagina.TrimiteAsync(web.CoreWebView2, cerere, "file:///");
            Camp(r, "trimisa", ok + " dupa " + Math.Round((DateTime.UtcNow - t0).TotalMilliseconds) + " ms");

            // ExecuteScriptAsync returns JSON, so its result is spliced into the report unquoted.
            // Each result is awaited before its key is written, so a failed call leaves no bare key.
            string primit = await web.CoreWebView2.ExecuteScriptAsync("window.__primit");
            r.Append("\"primit\":").Append(primit).Append(',');
            string identic = await web.CoreWebView2.ExecuteScriptAsync(
                "window.__primit&&window.__primit.text===" + JsonScriitor.SirJson(text));
            r.Append("\"text_identic\":").Append(identic).Append(',');

            // 5 — aceeași cerere pentru altă pagină decât cea încărcată: trebuie refuzată.
            bool altaPagina = await PuntePagina.TrimiteAsync(web.CoreWebView2, cerere, "https://cont.exemplu.example/asistent");
            Camp(r, "pe_alta_pagina", altaPagina ? "TRIMIS (GRESIT)" : "refuzat");

            // 6 — tragerea unui fișier în fereastră, verificată apoi din pagina însăși.
            if (intrari)
            {
                var fisierTras = Path.Combine(dosar, "tras-in-chat.txt");
                File.WriteAllText(fisierTras, "fisier tras in chat");
                await Trage(fisierTras, fereastra);
                // Gives the page's drop handler time to fill window.__drop before it is read.
                await Task.Delay(500);
                string drop = await web.CoreWebView2.ExecuteScriptAsync("window.__drop");
                r.Append("\"drop\":").Append(drop).Append(',');
            }

            fereastra.Close();
            // Releases the global hotkey registered in step 1 so it does not outlive the test.
            Scurtatura.Opreste();
        }

        /// <summary>O sursă de tragere (cu DoDragDrop) plasată lângă fereastră, tragere până în mijlocul
        /// ferestrei țintă și eliberare. Mouse-ul e mișcat pe un fir propriu, cu pauze între pași.</summary>
        private static async Task Trage(string fisier, Window tinta)
        {
            var sursa = new System.Windows.Forms.Form { Text = "sursa", StartPosition = System.Windows.Forms.FormStartPosition.Manual,
                Left = 60, Top = 140, Width = 260, Height = 200, TopMost = true };
            sursa.MouseDown += (s, e) =>
            {
                var obiect = new System.Windows.Forms.DataObject(System.Windows.Forms.DataFormats.FileDrop,
                    new[] { fisier });
                // DoDragDrop blocks until the drop ends, and it is started only by the synthetic
                // press below.
                sursa.DoDragDrop(obiect, System.Windows.Forms.DragDropEffects.Copy);
            };
            sursa.Show();
            // Lets the source form show before its screen coordinates are read.
            await Task.Delay(400);

            var p0 = sursa.PointToScreen(new System.Drawing.Point(120, 100));
            // Window Left and Top are in WPF units, so the target is the centre only when display
            // scaling is 100%.
            int x1 = (int)(tinta.Left + tinta.Width / 2), y1 = (int)(tinta.Top + tinta.Height / 2);

            // The moves run on their own thread so the UI thread stays free to pump the modal drag
            // loop.
            var fir = new System.Threading.Thread(() =>
            {
                Mouse(p0.X, p0.Y, 0x0002);                 // apăsare pe sursa
                System.Threading.Thread.Sleep(150);         // ține apăsat: abia apoi începe tragerea
                for (int i = 1; i <= 25; i++)
                {
                    // Twenty-five equal steps from the source to the target; for example, with
                    // p0.X = 180 and x1 = 720, step 5 lands at 180 + 540 × 5 / 25 = 288.
                    Mouse(p0.X + (x1 - p0.X) * i / 25, p0.Y + (y1 - p0.Y) * i / 25, 0);
                    System.Threading.Thread.Sleep(40);
                }
                System.Threading.Thread.Sleep(300);         // pauză pe țintă
                Mouse(x1, y1, 0x0004);                      // eliberare → Drop
            });
            fir.Start();
            while (fir.IsAlive) await Task.Delay(50);
            await Task.Delay(300);
            sursa.Close();
        }

        private static void Mouse(int x, int y, uint fel)
        {
            var ecran = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var i = new INPUT { type = 0 };
            // Absolute SendInput coordinates run from 0 to 65535 across the primary screen; on a
            // 1920-wide screen, x = 959 maps to 959 × 65535 / 1919 ≈ 32750.
            i.mi.dx = x * 65535 / (ecran.Width - 1);
            i.mi.dy = y * 65535 / (ecran.Height - 1);
            // 0x8000 makes the coordinates absolute and 0x0001 adds a move, so each call also
            // positions the cursor before any press or release flag.
            i.mi.dwFlags = 0x8000 | 0x0001 | fel;
            SendInput(1, new[] { i }, Marshal.SizeOf(typeof(INPUT)));
        }

        private static void Tastele(ushort[] taste)
        {
            var evenimente = new List<INPUT>();
            foreach (var t in taste) evenimente.Add(new INPUT { type = 1, ki = { wVk = t } });
            for (int i = taste.Length - 1; i >= 0; i--)
                evenimente.Add(new INPUT { type = 1, ki = { wVk = taste[i], dwFlags = 0x0002 } });
            SendInput((uint)evenimente.Count, evenimente.ToArray(), Marshal.SizeOf(typeof(INPUT)));
        }

        // ----- SendInput: tipul la offset 0, uniunea mouse/tastatură la offset 8.
        [StructLayout(LayoutKind.Explicit)]
        private struct INPUT
        {
            [FieldOffset(0)] public uint type;
            /// <summary>
            /// The mouse and keyboard structs share offset 8 as a union, which matches the 64-bit
            /// layout where the type is padded to 8 bytes.
            /// </summary>
            [FieldOffset(8)] public MOUSEINPUT mi;
            [FieldOffset(8)] public KEYBDINPUT ki;
        }
        private struct KEYBDINPUT { public ushort wVk; public ushort wScan; public uint dwFlags; public uint time; public IntPtr extra; }
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public IntPtr extra; }

        [DllImport("user32.dll")]
        private static extern uint SendInput(uint n, INPUT[] i, int marime);
    }
}
