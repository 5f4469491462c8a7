/*
 * Shows the CAD programs found on this computer, each with the state of its add-on and a button to
 * install it, together with the add-on key and the list of folders that may be read. The
 * constructor builds a fixed layout of a header with the key line, a scrolling middle and a bottom
 * status line. The program list is filled by Reface, which runs when the window has loaded and
 * again after every key or install action. The folder rows are rebuilt separately by RefaDosare.
 * Each action writes its result to the one shared status line, _mesaj, and replaces whatever
 * message was there before.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Programele CAD instalate pe calculator și starea add-on-ului fiecăruia: aici
    /// dă drumul la instalarea dintr-un click.
    /// </summary>
    internal sealed class FereastraPrograme : Window
    {
        /// <summary>
        /// One card per detected program, cleared and refilled only by Reface.
        /// </summary>
        private readonly StackPanel _lista = new StackPanel();
        /// <summary>
        /// Says whether Cheie.AreCheieAddon is set; its text and colour change only inside Reface.
        /// </summary>
        private readonly TextBlock _cheie = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        /// <summary>
        /// The shared status line for the key, folder and install actions; the last action to
        /// finish decides what it shows.
        /// </summary>
        private readonly TextBlock _mesaj = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        /// <summary>
        /// Holds one bordered row per allowed folder, rebuilt in full by RefaDosare.
        /// </summary>
        private readonly StackPanel _dosare = new StackPanel();

        public FereastraPrograme()
        {
            Title = "Programe CAD — Brivetro";
            Width = 620; Height = 560; MinWidth = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Tema.Fundal;
            Foreground = Tema.Text;
            Tema.BaraDeTitlu(this);

            var radacina = new DockPanel { Margin = new Thickness(16) };

            var sus = new StackPanel();
            sus.Children.Add(new TextBlock { Text = "Programele CAD de pe acest calculator", FontSize = 16, FontWeight = FontWeights.SemiBold });
            sus.Children.Add(new TextBlock
            {
                Text = "Cu add-on-ul Brivetro instalat și conectat, asistentul din fereastra principală citește, verifică și (cu acordul tău) "
                     + "modifică proiectul deschis. După instalare, fiecare add-on se actualizează singur.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Tema.Stins,
                Margin = new Thickness(0, 4, 0, 12)
            });

            // Cheia add-on-urilor: ia din contul de pe server, sau lipește-o de mână.
            var bare = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var iaCheia = Fereastra.Buton("Ia cheia din cont");
            // The button stays disabled while the request runs, so a second click cannot start
            // another fetch; an empty error string means success and is shown in green, any other
            // text in red.
            iaCheia.Click += async (o, a) =>
            {
                iaCheia.IsEnabled = false;
                var eroare = await Conectare.IaCheiaAddonAsync();
                iaCheia.IsEnabled = true;
                _mesaj.Foreground = eroare.Length == 0 ? Tema.Verde : Tema.Rosu;
                _mesaj.Text = eroare.Length == 0
                    ? "Cheia contului e pe calculator: add-on-urile se conectează singure la pornirea programului."
                    : eroare;
                Reface();
            };
            var lipesteCheia = Fereastra.Buton("Lipește alta…");
            // Opens the modal paste dialog in SeteazaCheia instead of fetching the key.
            lipesteCheia.Click += (o, a) => SeteazaCheia();
            var butoaneCheie = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            butoaneCheie.Children.Add(iaCheia);
            butoaneCheie.Children.Add(lipesteCheia);
            // In a DockPanel the last child fills the space that remains, so the buttons are
            // docked right and added before _cheie, which then takes the rest of the row.
            DockPanel.SetDock(butoaneCheie, Dock.Right);
            bare.Children.Add(butoaneCheie);
            bare.Children.Add(_cheie);
            sus.Children.Add(bare);
            DockPanel.SetDock(sus, Dock.Top);
            radacina.Children.Add(sus);

            // The status line is docked to the bottom and added before the ScrollViewer, so the
            // scroll area, added last, fills the middle.
            DockPanel.SetDock(_mesaj, Dock.Bottom);
            radacina.Children.Add(_mesaj);

            var continut = new StackPanel();
            continut.Children.Add(_lista);
            // SectiuneDosare runs during construction, so the folder rows exist before Loaded,
            // unlike the program cards.
            continut.Children.Add(SectiuneDosare());
            radacina.Children.Add(new ScrollViewer { Content = continut, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

            Content = radacina;
            // The program scan and the key status wait until the window has loaded.
            Loaded += (o, a) => Reface();
        }

        private UIElement SectiuneDosare()
        {
            var panou = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            panou.Children.Add(new TextBlock { Text = "Dosare pe care Brivetro le poate citi", FontSize = 15, FontWeight = FontWeights.SemiBold });
            panou.Children.Add(new TextBlock
            {
                Text = "Din chat, și de pe telefon: „caută proiectul Casa Pop”, „ia memoriul tehnic din dosarul Casa Pop”, „deschide Casa Pop.pln în Archicad”. "
                     + "Brivetro doar citește: nu scrie, nu mută și nu șterge nimic, iar fiecare fișier luat îl vezi aici, lângă ceas. "
                     + "Alege dosarul cu proiectele, de pe calculator sau de pe server.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Tema.Stins,
                Margin = new Thickness(0, 4, 0, 8)
            });
            panou.Children.Add(_dosare);

            var adauga = Fereastra.Buton("Adaugă dosar…");
            adauga.HorizontalAlignment = HorizontalAlignment.Left;
            adauga.Margin = new Thickness(0, 6, 0, 0);
            adauga.Click += (o, a) =>
            {
                // The WinForms dialog is disposed by the using block; Cancel returns early and
                // leaves the list and message unchanged.
                using (var alege = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "Alege dosarul pe care Brivetro îl poate citi (de pildă dosarul cu proiectele, și de pe server).",
                    ShowNewFolderButton = false
                })
                {
                    if (alege.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    // DosarePermise.Adauga returns an empty string on success or an error text
                    // otherwise; the rows are rebuilt in both cases.
                    var msg = DosarePermise.Adauga(alege.SelectedPath);
                    _mesaj.Foreground = msg.Length == 0 ? Tema.Verde : Tema.Rosu;
                    _mesaj.Text = msg.Length == 0 ? "Brivetro poate citi acum din " + alege.SelectedPath + "." : msg;
                    RefaDosare();
                }
            };
            panou.Children.Add(adauga);

            RefaDosare();
            return panou;
        }

        private void RefaDosare()
        {
            _dosare.Children.Clear();
            var radacini = DosarePermise.Radacini();
            // With no folders the panel shows one explanatory line instead of rows and skips the
            // loop.
            if (radacini.Count == 0)
            {
                _dosare.Children.Add(new TextBlock
                {
                    Text = "Niciun dosar ales: Brivetro nu vede fișierele de pe acest calculator.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Tema.Stins
                });
                return;
            }
            foreach (var dosar in radacini)
            {
                var rand = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var scoate = Fereastra.Buton("Scoate");
                scoate.VerticalAlignment = VerticalAlignment.Center;
                // Each remove handler captures its own folder path, so clicking one row's button
                // removes only that folder.
                var d = dosar;
                scoate.Click += (o, a) =>
                {
                    DosarePermise.Scoate(d);
                    _mesaj.Text = "Brivetro nu mai citește din " + d + ".";
                    // The rebuild clears every row, including the one whose button was clicked,
                    // and reads the folder list again.
                    RefaDosare();
                };
                DockPanel.SetDock(scoate, Dock.Right);
                rand.Children.Add(scoate);
                rand.Children.Add(new TextBlock { Text = dosar, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                _dosare.Children.Add(new Border
                {
                    BorderBrush = Tema.Linie,
                    Background = Tema.Caseta,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 6, 8, 6),
                    Child = rand
                });
            }
        }

        private void Reface()
        {
            // The text and colour are recomputed on every call, so a key saved by either button
            // shows up here once Reface runs.
            _cheie.Text = Cheie.AreCheieAddon
                ? "Cheia conectorului e pe calculator: add-on-urile se conectează singure la contul tău."
                : "Add-on-urile au nevoie de cheia contului: apasă „Ia cheia din cont”.";
            _cheie.Foreground = Cheie.AreCheieAddon ? Tema.Verde : Tema.Galben;

            _lista.Children.Clear();
            List<ProgramCad> programe;
            // If the scan throws, the error is logged and the list is treated as empty, so the
            // window still opens and shows the "none found" text.
            try { programe = Programe.Gaseste(); }
            catch (Exception e) { Jurnal.Eroare("programe.gaseste", e); programe = new List<ProgramCad>(); }

            if (programe.Count == 0)
            {
                _lista.Children.Add(new TextBlock
                {
                    Text = "N-am găsit Archicad, Revit, AutoCAD, Allplan sau Tekla instalate. Chatul merge oricum: legea, normativele, dosarele.",
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }
            foreach (var p in programe)
                _lista.Children.Add(Rand(p));
        }

        private UIElement Rand(ProgramCad p)
        {
            var rand = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var card = new Border
            {
                BorderBrush = Tema.Linie,
                Background = Tema.Caseta,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Child = rand
            };

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = p.Nume, FontWeight = FontWeights.SemiBold });
            var stare = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Tema.Stins };
            // The state is chosen in order: an unsupported version first, then an installed
            // add-on, otherwise not installed; when p.Fel is "allplan", the not-installed text
            // carries an extra hint.
            if (!p.Suportat)
                stare.Text = "Versiunea asta nu are add-on Brivetro.";
            else if (p.AddonGasit)
            {
                stare.Text = "Add-on-ul Brivetro e instalat.";
                stare.Foreground = Tema.Verde;
            }
            else
                stare.Text = p.Fel == "allplan"
                    ? "N-am găsit add-on-ul (dacă l-ai instalat, verifică în Allplan › Plugin Manager)."
                    : "Add-on-ul Brivetro nu e instalat.";
            text.Children.Add(stare);

            // Unsupported versions get no button at all, only their state text.
            if (p.Suportat)
            {
                // Both labels lead to the same install path; only the wording depends on
                // AddonGasit.
                var btn = Fereastra.Buton(p.AddonGasit ? "Reinstalează" : "Instalează");
                btn.VerticalAlignment = VerticalAlignment.Center;
                // The handler captures its own program and button, so only the clicked card's
                // button is disabled during the install.
                btn.Click += async (o, a) => await InstaleazaAsync(p, btn);
                DockPanel.SetDock(btn, Dock.Right);
                rand.Children.Add(btn);
            }
            rand.Children.Add(text);
            return card;
        }

        private async Task InstaleazaAsync(ProgramCad p, Button btn)
        {
            btn.IsEnabled = false;
            _mesaj.Foreground = Tema.Stins;
            _mesaj.Text = "Descarc add-on-ul pentru " + p.Nume + "…";
            try
            {
                // The catalog is fetched, then AddOnuri.Alege picks the package for p; a null
                // result means there is nothing to install for this program.
                var catalog = await AddOnuri.CatalogAsync();
                var pachet = AddOnuri.Alege(catalog, p);
                if (pachet == null)
                {
                    _mesaj.Text = "Site-ul nu are încă pachet pentru " + p.Nume + ".";
                    // Returning here still runs the finally block, so the button is re-enabled and
                    // the list refreshed.
                    return;
                }
                var detalii = await AddOnuri.InstaleazaAsync(p, pachet);
                // A non-empty string from AddOnuri.InstaleazaAsync is shown as it is; an empty one
                // counts as done, and the follow-up hint depends on whether the key is present.
                _mesaj.Text = detalii.Length > 0 ? detalii : "Gata. " + (Cheie.AreCheieAddon
                    ? "Pornește " + p.Nume + "."
                    : "Mai lipsește cheia conectorului (sus).");
                Jurnal.Scrie("addon: " + p.Nume + " — " + (detalii.Length > 0 ? detalii : "instalat"));
            }
            catch (Exception e)
            {
                // The log tag ends with p.Fel, so failures can be told apart by program kind.
                Jurnal.Eroare("addon.instaleaza." + p.Fel, e);
                _mesaj.Foreground = Tema.Rosu;
                _mesaj.Text = "Instalarea n-a mers: " + e.Message;
            }
            finally
            {
                btn.IsEnabled = true;
                // Reface replaces every card, including the one that was clicked, so its state
                // text and button label reflect the install that just ran.
                Reface();
            }
        }

        /// <summary>
        /// Lipește de mână cheia contului (mx_…) sau tot linkul conectorului: același
        /// lucru, în plus față de „Ia cheia din cont”.
        /// </summary>
        private void SeteazaCheia()
        {
            // The dialog is owned by this window and centred on it, and its height follows its
            // content.
            var w = new Window
            {
                Title = "Cheia conectorului Brivetro",
                Width = 480,
                SizeToContent = SizeToContent.Height,
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };
            var panou = new StackPanel { Margin = new Thickness(14) };
            panou.Children.Add(new TextBlock
            {
                Text = "Lipește cheia contului (începe cu mx_) sau tot linkul conectorului, din cont.brivetro.example › Conectare. "
                     + "O folosesc toate add-on-urile Brivetro de pe acest calculator; stă în Windows Credential Manager.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8)
            });
            // A PasswordBox keeps the pasted key hidden on screen.
            var camp = new PasswordBox();
            panou.Children.Add(camp);
            var ok = new Button { Content = "Salvează", IsDefault = true, Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(12, 3, 12, 3) };
            // Setting DialogResult closes the dialog and makes ShowDialog return true; IsDefault
            // lets Enter do the same, and any other way of closing returns without saving.
            ok.Click += (o, a) => { w.DialogResult = true; };
            panou.Children.Add(ok);
            w.Content = panou;
            w.Loaded += (o, a) => camp.Focus();

            if (w.ShowDialog() != true) return;
            // Whatever Cheie.DinText returns must start with "mx_" and be at least 10 characters
            // long; for example, "mx_abc" has 6 characters and is rejected before anything is
            // saved.
            var cheie = Cheie.DinText(camp.Password);
            if (!cheie.StartsWith("mx_") || cheie.Length < 10)
            {
                MessageBox.Show(this, "Cheia nu pare întreagă: începe cu mx_. Copiaz-o din nou din cont.brivetro.example.", Title);
                return;
            }
            // A false result from Cheie.ScrieCheieAddon only shows a message; Reface still runs
            // afterwards to show the current key state, whereas the rejected-key path above
            // returns without it.
            if (!Cheie.ScrieCheieAddon(cheie))
                MessageBox.Show(this, "Windows n-a salvat cheia (Credential Manager).", Title);
            Reface();
        }
    }
}
