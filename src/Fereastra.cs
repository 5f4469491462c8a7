/*
 * Shows one of two screens in this window: a sign-in screen, or the assistant chat page from
 * Config.Portal + "/asistent" in a WebView2. On Loaded, a non-empty Cheie.Dispozitiv picks the
 * chat. Otherwise the sign-in screen appears; after a successful Conectare.PornesteAsync it builds
 * the chat. Logging out, or the Api.Deconectat event, swaps back to sign-in. The page reaches the
 * app through the injected Puntea script: requests arrive in MesajPrimit, Raspunde answers them,
 * and the reply is posted back with the same id. The shared _web field is set by CreeazaChatAsync,
 * cleared on disconnect or failure, and checked before every use.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Fereastra aplicaţiei: contul (conectare, deconectare) şi chatul.
    /// </summary>
    sealed class Fereastra : Window
    {
        const string Titlu = "Brivetro";

        /// <summary>
        /// Null while signed out, or when WebView2 could not be created; every user goes through
        /// _web?.CoreWebView2.
        /// </summary>
        WebView2 _web;
        /// <summary>
        /// Injected into every document. window.DALTELOR.Jeton and Deschide each post {id, fn, arg}
        /// and wait for a reply carrying the same id; ids count up from 1 per document, and each
        /// pending resolver is deleted once answered, so a reply is handled at most once.
        /// </summary>
        const string Puntea = "(function(){if(!(window.chrome&&chrome.webview))return;var n=0,p={};chrome.webview.addEventListener('message',function(e){var d=e.data;if(d&&p[d.id]){p[d.id](d.rez);delete p[d.id];}});function c(f,a){return new Promise(function(r){var id=String(++n);p[id]=r;chrome.webview.postMessage({id:id,fn:f,arg:a||''});});}window.DALTELOR={Jeton:function(){return c('Jeton');},Deschide:function(u){return c('Deschide',u).then(function(r){return r==='true';});}};})();";
        /// <summary>
        /// Holds one screen at a time: the sign-in box, the WebView2, or the missing-WebView2
        /// notice. Each switch clears its children first.
        /// </summary>
        readonly Grid _corp = new Grid { Background = Tema.Fundal };
        readonly TextBlock _stare = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = Tema.Stins, FontSize = 12.5 };
        readonly Button _programe = Buton("Programe CAD");
        readonly Button _iesi = Buton("Ieși din cont");

        public Fereastra()
        {
            Title = Titlu;
            // Size is capped by the work area, e.g. a 1000-pixel-wide work area gives Width =
            // min(1040, 920) = 920. MinWidth and MinHeight still apply afterwards.
            var arie = SystemParameters.WorkArea;
            Width = Math.Min(1040, arie.Width - 80);
            Height = Math.Min(860, arie.Height - 60);
            MinWidth = 420;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Tema.Fundal;
            Foreground = Tema.Text;
            Icon = Resurse.Imagine("sigla96.png");
            Tema.BaraDeTitlu(this);

            var radacina = new DockPanel();
            var bara = new Border { Padding = new Thickness(16, 6, 10, 6), Background = Tema.Fundal, BorderBrush = Tema.Linie, BorderThickness = new Thickness(0, 0, 0, 1) };
            var linie = new DockPanel();
            var dreapta = new StackPanel { Orientation = Orientation.Horizontal };
            dreapta.Children.Add(_programe);
            dreapta.Children.Add(_iesi);
            DockPanel.SetDock(dreapta, Dock.Right);
            linie.Children.Add(dreapta);
            linie.Children.Add(_stare);
            bara.Child = linie;
            DockPanel.SetDock(bara, Dock.Top);
            radacina.Children.Add(bara);
            radacina.Children.Add(_corp);
            Content = radacina;

            _programe.Click += (o, a) => ArataPrograme();
            // Closing only hides the window unless the tray asked to quit. The window and its chat
            // stay alive, so ArgumentPrimit can Show it again without reloading.
            Closing += (o, a) =>
            {
                if (Tava.IesireCeruta) return;
                a.Cancel = true;
                Hide();
                Tava.AnuntaAscunderea();
            };
            _iesi.Click += async (o, a) => await IesiAsync();

            // The handler goes through Dispatcher.BeginInvoke, so ArataNeconectat runs on the UI
            // thread whichever thread raises the event.
            Api.Deconectat += () => Dispatcher.BeginInvoke(new Action(ArataNeconectat));
            Loaded += (o, a) => { if (Cheie.Dispozitiv.Length > 0) _ = ArataChatAsync(); else ArataNeconectat(); };
        }

        /// <summary>
        /// O cerere a unui add-on pentru chat: scrisă direct în chat, ca și cum omul ar fi
        /// scris-o acolo. Eşecul nu pierde nimic: întrebarea ajunge în
        /// clipboard, ca omul să lipească ea singur.
        /// </summary>
        public async System.Threading.Tasks.Task PrimesteAsync(string cerere, string text)
        {
            // Brings the window forward; the empty argument fails the scheme-prefix check, so no
            // connection address is handed on.
            ArgumentPrimit("");
            var ok = false;
            if (Cheie.Dispozitiv.Length > 0)
            {
                // Waits up to 80 × 250 ms = 20 seconds for the chat core to exist, e.g. while
                // CreeazaChatAsync is still inside EnsureCoreWebView2Async. If no chat ever
                // appears, ok stays false.
                for (var i = 0; i < 80 && _web?.CoreWebView2 == null; i++)
                    await System.Threading.Tasks.Task.Delay(250);
                if (_web?.CoreWebView2 != null)
                    ok = await PuntePagina.TrimiteAsync(_web.CoreWebView2, cerere, Config.Portal + "/asistent");
            }
            if (ok) return;
            // Fallback: any clipboard exception is swallowed so the tray notice is still shown.
            // The notice names the clipboard only when there was text to put there.
            if (text.Length > 0)
            {
                try { Clipboard.SetText(text); } catch (Exception) { }
            }
            Tava.Anunta(Cheie.Dispozitiv.Length == 0
                ? "Conectează întâi calculatorul. " + (text.Length > 0 ? "Întrebarea ta e în clipboard." : "")
                : "Chatul nu s-a încărcat încă. " + (text.Length > 0 ? "Întrebarea ta e în clipboard: lipește-o în chat." : "Încearcă din nou."));
        }

        public void ArataPrograme()
        {
            ArgumentPrimit("");
            new FereastraPrograme { Owner = this }.ShowDialog();
        }

        /// <summary>Deschide o convorbire anume în chat.</summary>
        public void DeschideConversatia(int conv)
        {
            ArgumentPrimit("");
            // Does nothing for conv ≤ 0 or when no chat exists. The target URL starts with the
            // asistent prefix, so NavigationStarting lets it through.
            if (conv > 0 && _web?.CoreWebView2 != null)
                _web.CoreWebView2.Navigate(Config.Portal + "/asistent?mod=desktop&conv=" + conv);
        }

        /// <summary>A doua instanţă, lansată de la link sau prin handlerul de protocol, spune
        /// asta: fereastra iese la iveală, iar adresa cu autorizarea o preia conectarea.</summary>
        public void ArgumentPrimit(string argument)
        {
            // Restores a minimized window before Show and Activate, so it actually comes to the
            // front.
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            // Only addresses with the app's scheme prefix go to Conectare. Any other argument,
            // including "", just reveals the window.
            if (argument.StartsWith("ro.brivetro.app:", StringComparison.OrdinalIgnoreCase))
                Conectare.AdresaPrimita(argument);
        }

        // ---------------------------------------------------------------- starea calculatorului

        void ArataNeconectat()
        {
            _stare.Text = "Neconectat";
            _iesi.Visibility = Visibility.Collapsed;
            // Disposing and nulling _web first means PrimesteAsync, DeschideConversatia and bridge
            // replies all see no chat from here on.
            _web?.Dispose();
            _web = null;
            _corp.Children.Clear();

            var cutie = new StackPanel { MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            cutie.Children.Add(new Image { Source = Resurse.Imagine("sigla256.png"), Width = 84, Height = 84, Margin = new Thickness(0, 0, 0, 14) });
            cutie.Children.Add(new TextBlock { Text = "Brivetro pe calculator", FontSize = 30, FontFamily = Tema.Serif, Foreground = Tema.Text, HorizontalAlignment = HorizontalAlignment.Center });
            cutie.Children.Add(new TextBlock
            {
                Text = "Asistentul Brivetro lângă Archicad, Revit, AutoCAD, Allplan și Tekla. Conectezi calculatorul o singură dată: se deschide contul Brivetro în browser, confirmi acolo, iar parola nu trece prin aplicație.",
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = Tema.Stins,
                Margin = new Thickness(0, 12, 0, 20)
            });

            var conecteaza = Tema.Buton("Conectează calculatorul", true);
            conecteaza.HorizontalAlignment = HorizontalAlignment.Center;
            conecteaza.Margin = new Thickness(0);
            conecteaza.FontSize = 14;
            var mesaj = new TextBlock { TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
            conecteaza.Click += async (o, a) =>
            {
                // Disabled while PornesteAsync waits for the browser confirmation, so a second
                // click cannot start a parallel connection. An empty error string means success.
                conecteaza.IsEnabled = false;
                mesaj.Foreground = Tema.Stins;
                mesaj.Text = "Confirmă în browser, în contul Brivetro. Te aștept aici.";
                var eroare = await Conectare.PornesteAsync();
                conecteaza.IsEnabled = true;
                if (eroare.Length == 0)
                {
                    Activate();
                    // The chat is started without awaiting, so fetching the add-on key runs
                    // alongside it. A failed key fetch is only logged and does not block the chat.
                    _ = ArataChatAsync();
                    if (!Cheie.AreCheieAddon)
                    {
                        var eroareCheie = await Conectare.IaCheiaAddonAsync();
                        if (eroareCheie.Length > 0) Jurnal.Scrie("cheie-addon: nu s-a luat la conectare: " + eroareCheie);
                    }
                }
                else
                {
                    mesaj.Foreground = Tema.Rosu;
                    mesaj.Text = eroare;
                }
            };
            cutie.Children.Add(conecteaza);
            cutie.Children.Add(mesaj);

            var nuEsteContMesaj = new TextBlock { Margin = new Thickness(0, 22, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            var nuEsteCont = new Hyperlink(new Run("N-ai cont? Intră pe brivetro.ro")) { Foreground = Tema.Accent };
            nuEsteCont.Click += (o, e) => Deschide(Config.Site);
            nuEsteContMesaj.Inlines.Add(nuEsteCont);
            cutie.Children.Add(nuEsteContMesaj);

            _corp.Children.Add(cutie);
        }

        async System.Threading.Tasks.Task IesiAsync()
        {
            if (MessageBox.Show(this, "Deconectezi acest calculator de la contul Brivetro?", Titlu, MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // cheia se scoate şi dacă calculatorul e offline: alt cont se poate conecta oricând
            await Api.CuJeton("POST", "/mobil/deconectare", "{}");
            Cheie.StergeDispozitiv();
            Jurnal.Scrie("cont: calculatorul a iesit din cont");
            // The local key is already gone at this point, so ArataNeconectat leaves the window in
            // the same state as a fresh, unconnected start.
            ArataNeconectat();
        }

        // ---------------------------------------------------------------- chatul

        async System.Threading.Tasks.Task ArataChatAsync()
        {
            _iesi.Visibility = Visibility.Visible;
            _stare.Text = "Se conectează…";
            // Cod 200 shows the device name. Cod 0 shows the offline line. 401 or -1 stops here.
            // Any other code, e.g. 500, leaves "Se conectează…" and still builds the chat.
            var eu = await Api.CuJeton("GET", "/mobil/eu", null);
            if (eu.Cod == 200)
            {
                var json = JsonCititor.Obiect(eu.Corp);
                // If "dispozitiv" is missing or is not an object, the status reads just
                // "Conectat".
                var dispozitiv = json.TryGetValue("dispozitiv", out var d) ? d as System.Collections.Generic.Dictionary<string, object> : null;
                _stare.Text = "Conectat" + (dispozitiv != null ? " · " + JsonCititor.Text(dispozitiv, "nume") : "");
            }
            else if (eu.Cod == 0)
                _stare.Text = "Fără internet — chatul revine singur când se reface legătura";
            else if (eu.Cod == 401 || eu.Cod == -1)
                return; // ArataNeconectat e deja în coadă

            await CreeazaChatAsync();
        }

        async System.Threading.Tasks.Task CreeazaChatAsync()
        {
            try
            {
                // A fixed user-data folder under LocalApplicationData, so the chat's browser data
                // persists between runs of the app.
                var profil = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriveTro", "WebView2-desktop");
                var mediu = await CoreWebView2Environment.CreateAsync(null, profil, new CoreWebView2EnvironmentOptions("--disable-gpu"));
                // The control paints the theme background colour until the page draws its own.
                _web = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.FromArgb(Tema.FundalC.R, Tema.FundalC.G, Tema.FundalC.B) };
                _corp.Children.Clear();
                _corp.Children.Add(_web);

                // The core exists only after this await; PrimesteAsync polls for exactly this
                // moment.
                await _web.EnsureCoreWebView2Async(mediu);
                var core = _web.CoreWebView2;
                // Developer tools are enabled only when DALTELOR_MCP is set in the environment.
                core.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("DALTELOR_MCP") != null;
                core.Settings.IsStatusBarEnabled = false;
                _web.AllowExternalDrop = true;
                // Registered before the first Navigate, so DALTELOR already exists when the page's
                // own scripts run.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(Puntea);

                core.WebMessageReceived += MesajPrimit;
                core.NewWindowRequested += (s, e) => { e.Handled = true; Deschide(e.Uri); }; // target=_blank
                // Only the microphone is granted, and only for pages under the asistent prefix.
                // Every other request keeps WebView2's default handling.
                core.PermissionRequested += (s, e) =>
                {
                    if (e.PermissionKind == CoreWebView2PermissionKind.Microphone
                        && e.Uri.StartsWith(Config.Portal + "/asistent", StringComparison.OrdinalIgnoreCase))
                        e.State = CoreWebView2PermissionState.Allow;
                };
                // Any navigation outside the asistent prefix is cancelled and passed to Deschide.
                // That accepts only http and https, so links with other schemes are simply
                // dropped.
                core.NavigationStarting += (s, e) =>
                {
                    if (!e.Uri.StartsWith(Config.Portal + "/asistent", StringComparison.OrdinalIgnoreCase))
                    { e.Cancel = true; Deschide(e.Uri); }
                };
                // fără nimic din asta aici, o pagină care nu se încarcă arată ca minute
                // întregi de fereastră goală, iar jurnalul tace
                core.NavigationCompleted += async (s, e) =>
                {
                    Jurnal.Scrie("chat: pagina " + (e.IsSuccess ? "incarcata" : "NEINCARCATA (" + e.WebErrorStatus + ")"));
                    // probă, nu produs: doar cu variabila pusă la pornire
                    var captura = Environment.GetEnvironmentVariable("DALTELOR_CAPTURA");
                    // Without the variable, or once the chat is gone, nothing else happens.
                    // Otherwise a PNG preview is written to that path six seconds after each
                    // completed navigation.
                    if (string.IsNullOrWhiteSpace(captura) || _web == null) return;
                    await System.Threading.Tasks.Task.Delay(6000);
                    using (var f = System.IO.File.Create(captura))
                        await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, f);
                    Jurnal.Scrie("chat: captura salvata");
                };
                core.Navigate(Config.Portal + "/asistent?mod=desktop");
            }
            catch (Exception e)
            {
                // intră aici şi pe un calculator fără WebView2 (Windows Server nu-l are din fabrică)
                Jurnal.Eroare("chat.webview2", e, null);
                // On any creation failure the half-built WebView2 is discarded and replaced by a
                // notice with a button to open the chat in the system browser.
                _web = null;
                _corp.Children.Clear();
                var lipsa = new StackPanel { Margin = new Thickness(24), MaxWidth = 460, VerticalAlignment = VerticalAlignment.Center };
                lipsa.Children.Add(new TextBlock { Text = "Chatul nu poate rula aici: lipsește componenta Microsoft WebView2. Îl poți folosi în browser, cu același cont.", TextWrapping = TextWrapping.Wrap });
                var pagina = Buton("Deschide chatul în browser");
                pagina.Margin = new Thickness(0, 12, 0, 0);
                pagina.Click += (o, a) => Deschide(Config.Portal + "/asistent");
                lipsa.Children.Add(pagina);
                _corp.Children.Add(lipsa);
            }
        }

        // ---------------------------------------------------------------- puntea dintre chat şi restul

        async void MesajPrimit(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Malformed JSON or a sender outside Config.Portal is dropped without a reply, so that
            // page's promise in Puntea never resolves.
            string id = "", fn = "", arg = "";
            try
            {
                var cerere = JsonCititor.Obiect(e.WebMessageAsJson);
                id = JsonCititor.Text(cerere, "id"); fn = JsonCititor.Text(cerere, "fn"); arg = JsonCititor.Text(cerere, "arg");
            }
            catch (FormatException) { return; }
            if (!e.Source.StartsWith(Config.Portal + "/", StringComparison.OrdinalIgnoreCase)) return;

            string rez;
            // Any exception becomes an "intern" error, so every accepted request still gets a
            // reply.
            try { rez = await Raspunde(fn, arg); }
            catch (Exception ex) { Jurnal.Eroare("chat.mesaj." + fn, ex, null); rez = Eroare("intern", "Aplicația Brivetro a dat o eroare."); }

            // The reply echoes the request id, which is how Puntea finds and resolves the matching
            // promise. If the chat was torn down meanwhile, the reply is lost.
            _web?.CoreWebView2?.PostWebMessageAsJson(new JsonScriitor().Obiect().Text("id", id).Text("rez", rez).GataObiect().ToString());
        }

        /// <summary>
        /// For Jeton, a 200 with a body returns the server body unchanged. -1 or 401 means
        /// "neconectat" and 0 means "retea". Any other code returns its body if there is one, e.g.
        /// a 503 with an empty body yields the "server" error.
        /// </summary>
        static async System.Threading.Tasks.Task<string> Raspunde(string fn, string arg)
        {
            switch (fn)
            {
                case "Jeton":
                    var r = await Api.CuJeton("POST", "/mobil/jeton-asistent", "{}");
                    if (r.Cod == 200 && r.Corp.Length > 0) return r.Corp;
                    if (r.Cod == -1 || r.Cod == 401) return Eroare("neconectat", "Calculatorul nu mai e conectat. Conectează-l din nou.");
                    if (r.Cod == 0) return Eroare("retea", "Nu ajung la brivetro.ro. Verifică internetul.");
                    return r.Corp.Length > 0 ? r.Corp : Eroare("server", "Brivetro nu răspunde acum. Încearcă din nou.");
                case "Deschide":
                    // Puntea turns this string into a boolean by comparing it with "true".
                    return Deschide(arg) ? "true" : "false";
                default:
                    return Eroare("necunoscut", "Cerere necunoscută: " + fn);
            }
        }

        /// <summary>
        /// Builds an error object with the fields eroare (a short code) and mesaj (text for the
        /// user), returned to the page as the reply value.
        /// </summary>
        static string Eroare(string cod, string mesaj) => new JsonScriitor().Obiect().Text("eroare", cod).Text("mesaj", mesaj).GataObiect().ToString();

        public static bool Deschide(string url)
        {
            // Only absolute http or https addresses are accepted; anything else returns false
            // without starting a process.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return false;
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser. Failures are logged and reported as false.
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); return true; }
            catch (Exception e) { Jurnal.Eroare("deschide", e, null); return false; }
        }

        /// <summary>
        /// The window's secondary buttons pass false to Tema.Buton, while the connect button passes
        /// true.
        /// </summary>
        public static Button Buton(string text) => Tema.Buton(text, false);
    }
}
