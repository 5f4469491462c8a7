/*
 * Main either runs one headless probe mode, chosen by its first argument, or starts the
 * single-instance tray application. Each probe mode writes its results to the path in args[1] and
 * returns 0 before any window exists. The normal path wires the main window, the hotkey, the tray,
 * updates and the agent around one WPF Application. That Application ends only through an explicit
 * Shutdown, which Iesi calls. _fereastra is the state Iesi shares with Main.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace BriveTro.Desktop
{
    /// <summary>
    /// A plain field bag with no logic; the --programe mode writes these same field names for each
    /// item found, with an empty string in place of a null Loc.
    /// </summary>
    internal sealed class ProgramCad
    {
        public string Fel, Nume, Loc;
        public int An;
        public bool Suportat, AddonGasit;
        public string Unde;
    }

    static class Program
    {
        static Fereastra _fereastra; // pentru ieșirea din meniul din tavă

        /// <summary>
        /// The window is closed before Shutdown. Because the application uses OnExplicitShutdown,
        /// closing the window alone would not make app.Run return.
        /// </summary>
        public static void Iesi()
        {
            Tava.CereIesirea();
            _fereastra?.Close();
            System.Windows.Application.Current?.Shutdown();
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Writes a JSON array with one object per program found by Programe.Gaseste to the
            // file named in args[1].
            if (args.Length >= 2 && args[0] == "--programe")
            {
                var lista = new JsonScriitor().Lista();
                foreach (var c in Programe.Gaseste())
                    lista.Obiect().Text("fel", c.Fel).Intreg("an", c.An).Text("nume", c.Nume).Text("loc", c.Loc ?? "")
                        .Bool("suportat", c.Suportat).Bool("addon", c.AddonGasit).Text("unde", c.Unde).GataObiect();
                File.WriteAllText(args[1], lista.GataLista().ToString(), new UTF8Encoding(false));
                return 0;
            }
            // Every program gets a row: with no package from AddOnuri.Alege, cale and versiune
            // stay empty and rezultat is "fara pachet". Otherwise the package is downloaded and
            // checked against args[2], one program at a time, blocking on each task.
            if (args.Length >= 3 && args[0] == "--catalog")
            {
                var lista = new JsonScriitor().Lista();
                var cat = AddOnuri.CatalogAsync().GetAwaiter().GetResult();
                foreach (var c in Programe.Gaseste())
                {
                    var p = AddOnuri.Alege(cat, c);
                    lista.Obiect().Text("nume", c.Nume).Text("cale", p?.Cale ?? "").Text("versiune", p?.Versiune ?? "")
                        .Text("rezultat", p == null ? "fara pachet" : AddOnuri.DescarcaSiVerificaAsync(p, args[2]).GetAwaiter().GetResult()).GataObiect();
                }
                File.WriteAllText(args[1], lista.GataLista().ToString(), new UTF8Encoding(false));
                return 0;
            }
            // Proba cheii pentru addon: scrie rezultatul, ținta, prefixul și lungimea, nu cheia întreagă.
            if (args.Length >= 2 && args[0] == "--cheie")
            {
                string eroare = Conectare.IaCheiaAddonAsync().GetAwaiter().GetResult();
                string cheie = Cheie.Citeste(Cheie.TintaAddon);
                // An empty error string counts as success. A 10-character key yields its first 3
                // characters and lungime=10, while a key of 3 characters or fewer yields an empty
                // prefix.
                File.WriteAllText(args[1], (eroare.Length == 0 ? "OK" : "EROARE: " + eroare)
                    + " | tinta=" + Cheie.TintaAddon + " | prefix=" + (cheie.Length > 3 ? cheie.Substring(0, 3) : "")
                    + " | lungime=" + cheie.Length, new UTF8Encoding(false));
                return 0;
            }
            // Proba căutării pe disc, fără fereastră: refuzul la `C:\`, la profil și la AppData, rădăcinile,
            // căutarea, calea primului id găsit și a unuia care nu există, listarea primei rădăcini.
            if (args.Length >= 3 && args[0] == "--fisiere")
            {
                var raport = new StringBuilder("{");
                raport.Append("\"refuz_c\":").Append(JsonScriitor.SirJson(DosarePermise.Verifica(@"C:\"))).Append(',');
                raport.Append("\"refuz_profil\":").Append(JsonScriitor.SirJson(DosarePermise.Verifica(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)))).Append(',');
                raport.Append("\"refuz_appdata\":").Append(JsonScriitor.SirJson(DosarePermise.Verifica(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)))).Append(',');
                raport.Append("\"radacini\":").Append(DosarePermise.Listeaza("")).Append(',');
                // Searches for args[2] with an empty second array; the result is JSON text, so it
                // is appended unquoted and then parsed back.
                string cauta = DosarePermise.Cauta(args[2], new string[0]);
                raport.Append("\"cauta\":").Append(cauta).Append(',');
                var rezultatCauta = JsonCititor.Obiect(cauta);
                var fisierele = rezultatCauta.TryGetValue("fisiere", out var valoareFisiere) ? valoareFisiere as List<object> : null;
                // Takes the id of the first file found, or an empty string if the search found
                // none. CaleFisier may return null, and the report writes that as "NULL".
                var primul = fisierele != null && fisierele.Count > 0 ? JsonCititor.Text(fisierele[0] as Dictionary<string, object>, "id") : "";
                raport.Append("\"cale_primul\":").Append(JsonScriitor.SirJson(DosarePermise.CaleFisier(primul) ?? "NULL")).Append(',');
                raport.Append("\"cale_inventat\":").Append(JsonScriitor.SirJson(DosarePermise.CaleFisier("f0000000000000") ?? "NULL")).Append(',');
                // Lists the roots a second time only to take the first root's id and list that
                // root, or to list "" again when there is none.
                string radacini = DosarePermise.Listeaza("");
                var rezultatRadacini = JsonCititor.Obiect(radacini);
                var intrariRad = rezultatRadacini.TryGetValue("intrari", out var valoareIntrari) ? valoareIntrari as List<object> : null;
                var idRad = intrariRad != null && intrariRad.Count > 0 ? JsonCititor.Text(intrariRad[0] as Dictionary<string, object>, "id") : "";
                raport.Append("\"listare_radacina\":").Append(DosarePermise.Listeaza(idRad));
                raport.Append("}");
                File.WriteAllText(args[1], raport.ToString(), new UTF8Encoding(false));
                return 0;
            }
            // The probe builds and runs its own WPF Application, so it must be dispatched before
            // the one below is created.
            if (args.Length >= 2 && args[0] == "--intrebare-rapida")
                return ProbaIntrebare.Ruleaza(args[1]);
            // With ["x"] the argument is "x"; with ["--ascuns"] or no arguments it is empty, and
            // nothing is sent to the window at startup.
            bool ascuns = args.Length > 0 && args[0] == "--ascuns";
            string argument = !ascuns && args.Length > 0 ? args[0] : "";
            // When another instance is already running, EPrima handles the argument, and this
            // process exits with 0 before it logs or registers anything.
            if (!Instanta.EPrima(argument)) return 0; // s-a trimis argumentul primei instanțe
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                if (e.ExceptionObject is Exception ex) Jurnal.Eroare("aplicatie.neprinsa", ex);
            };
            Jurnal.Scrie("pornire Brivetro pentru Windows " + Config.Versiune);
            Instanta.InregistreazaProtocolul();
            // Aplicația WPF e creată explicit și se închide doar prin Shutdown.
            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            app.DispatcherUnhandledException += (s, e) =>
            {
                Jurnal.Eroare("aplicatie.ui", e.Exception);
                e.Handled = true; // o eroare dintr-un handler nu mai închide nimic
            };
            // The window is also kept in _fereastra so Iesi, which the tray menu calls, can close
            // it.
            var f = _fereastra = new Fereastra();
            app.MainWindow = f;
            // Acțiunea comună a scurtăturii și a tăvii: comută întrebarea pe ecran
            Action intrebaPeEcran = () => IntrebareRapida.Comuta(f.PrimesteAsync);
            Scurtatura.Inregistreaza(intrebaPeEcran);
            Tava.Porneste(() => f.ArgumentPrimit(""), intrebaPeEcran, f.ArataPrograme, Iesi);
            // Passes true to Instaleaza when the window is hidden at the moment the tray action
            // runs.
            Actualizare.Pregatita += v => Tava.AnuntaActualizarea(v, () => Actualizare.Instaleaza(!f.IsVisible));
            Actualizare.Porneste(f);
            // Agent events are posted to the application dispatcher, so the tray calls run on the
            // UI thread.
            Agent.Anunta += text => app.Dispatcher.BeginInvoke(new Action(() => Tava.Anunta(text)));
            Agent.AnuntaRaspuns += (titlu, text, conv) => app.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (f.IsVisible && f.IsActive && f.WindowState != System.Windows.WindowState.Minimized)
                    return; // fereastra e deja în față: bula n-ar face decât să deranjeze
                Tava.AnuntaRaspuns(titlu, text, () => f.DeschideConversatia(conv));
            }));
            Agent.Porneste();
            Instanta.Asculta(a => app.Dispatcher.BeginInvoke(new Action(() => f.ArgumentPrimit(a))));
            // Without --ascuns, the argument is handed to the window once the application starts.
            if (!ascuns)
                app.Startup += (s, e) => f.ArgumentPrimit(argument);
            int cod = app.Run();
            // After Run returns, the agent, the hotkey and the tray are stopped in that order, and
            // then the exit is logged.
            Agent.Opreste();
            Scurtatura.Opreste();
            Tava.Opreste();
            Jurnal.Scrie("aplicatia s-a inchis");
            return cod;
        }
    }
}
