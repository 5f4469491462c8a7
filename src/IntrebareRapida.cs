using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BriveTro.Desktop
{
    /// <summary>„Întreabă Brivetro" de oriunde: Ctrl+Alt+Space sau tava deschide o casetă mică
    /// deasupra tuturor ferestrelor, cu întrebarea și captura ecranului de sub cursor.</summary>
    internal static class IntrebareRapida
    {
        /// <summary>Caseta deschisă, ca a doua apăsare s-o închidă; null când nu e niciuna.</summary>
        private static Window _caseta;

        /// <summary>Deschide caseta sau, dacă e deja deschisă, o închide. Rulează pe firul UI.</summary>
        public static void Comuta(Func<string, string, Task> trimite)
        {
            if (_caseta != null)
            {
                _caseta.Close();
                return;
            }
            // The screen is captured before the box exists, so the box is never in the picture.
            byte[] jpeg = null;
            var bloc = Captura.EcranulCursorului();
            if (bloc != null)
            {
                try { using (bloc) jpeg = Captura.Jpeg(bloc); }
                catch (Exception ex) { Jurnal.Eroare("intrebare-rapida.captura", ex); } // merge și fără captură
            }
            var w = Construieste(jpeg, "", trimite);
            // Only this window clears the field, so a box closed late cannot forget a newer one.
            w.Closed += (s, e) => { if (_caseta == w) _caseta = null; };
            _caseta = w;
            // CenterScreen with no owner centres on the monitor under the cursor, the captured one.
            w.Show();
            w.Activate();
        }

        /// <summary>Proba: aceeași casetă, desenată în afara ecranului într-un PNG, apoi închisă.</summary>
        public static async Task DeseneazaProba(Task<byte[]> captura, string fisier, bool cuEcran, string text)
        {
            byte[] jpeg = cuEcran && captura != null ? await captura : null;
            var w = Construieste(jpeg, text ?? "", (c, t) => Task.CompletedTask);
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -10000;
            w.Top = -10000;
            w.ShowActivated = false; // proba nu fură focusul nimănui
            w.Show();
            try
            {
                // Lets Loaded run before the layout is measured and drawn.
                await Dispatcher.Yield(DispatcherPriority.Loaded);
                w.UpdateLayout();
                // The root has no margin, so it sits at (0,0) and renders without an offset.
                var radacina = (FrameworkElement)w.Content;
                var dpi = VisualTreeHelper.GetDpi(radacina);
                var imagine = new RenderTargetBitmap(
                    (int)Math.Ceiling(radacina.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(radacina.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                imagine.Render(radacina);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(imagine));
                using (var fs = File.Create(fisier)) png.Save(fs);
            }
            finally { w.Close(); }
        }

        /// <summary>Fereastra casetei cu tot conținutul ei: câmpul întrebării, miniatura capturii
        /// (când există) cu bifa ei și butonul de trimitere. Comună pentru Comuta și pentru probă.</summary>
        private static Window Construieste(byte[] jpeg, string text, Func<string, string, Task> trimite)
        {
            var w = new Window
            {
                Title = "Întrebare rapidă",
                Width = 480, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Topmost = true, ShowInTaskbar = false,
                Background = Tema.Fundal, Foreground = Tema.Text
            };
            Tema.BaraDeTitlu(w);

            // Câmpul cu indiciul deasupra lui; indiciul dispare de la prima literă.
            var camp = new TextBox
            {
                Text = text,
                AcceptsReturn = true, // Shift+Enter = rând nou; Enter simplu trimite (mai jos)
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                MinHeight = 64, MaxHeight = 200,
                FontSize = 14,
                Padding = new Thickness(6, 5, 6, 5),
                Background = Tema.Caseta, Foreground = Tema.Text, BorderBrush = Tema.Linie
            };
            camp.CaretIndex = camp.Text.Length;
            var indiciu = new TextBlock
            {
                Text = "Întreabă Brivetro despre ce e pe ecran…",
                FontSize = 14, Foreground = Tema.Stins,
                Margin = new Thickness(10, 6, 10, 0), IsHitTestVisible = false,
                Visibility = text.Length == 0 ? Visibility.Visible : Visibility.Collapsed
            };
            camp.TextChanged += (s, e) => indiciu.Visibility = camp.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var zona = new Grid();
            zona.Children.Add(camp);
            zona.Children.Add(indiciu);

            // Rândul de jos: miniatura și bifa în stânga, butonul în dreapta.
            var jos = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = false };
            var buton = Tema.Buton("Trimite", true);
            buton.VerticalAlignment = VerticalAlignment.Bottom;
            DockPanel.SetDock(buton, Dock.Right);
            jos.Children.Add(buton);
            CheckBox bifa = null;
            if (jpeg != null)
            {
                var miniatura = new BitmapImage();
                using (var ms = new MemoryStream(jpeg))
                {
                    miniatura.BeginInit();
                    miniatura.CacheOption = BitmapCacheOption.OnLoad; // citită toată aici, fluxul se poate închide
                    miniatura.DecodePixelWidth = 320;                 // o miniatură, nu tot ecranul în memorie
                    miniatura.StreamSource = ms;
                    miniatura.EndInit();
                }
                miniatura.Freeze();
                var chenar = new Border
                {
                    BorderBrush = Tema.Linie, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image { Source = miniatura, Height = 72, Stretch = Stretch.Uniform }
                };
                DockPanel.SetDock(chenar, Dock.Left);
                jos.Children.Add(chenar);
                bifa = new CheckBox { Content = "Trimite și captura ecranului", IsChecked = true,
                    Foreground = Tema.Text, VerticalAlignment = VerticalAlignment.Center };
                jos.Children.Add(bifa);
            }

            var panou = new StackPanel();
            panou.Children.Add(zona);
            panou.Children.Add(jos);
            // Padding, not Margin: the root stays at (0,0) for the probe's render.
            w.Content = new Border { Background = Tema.Fundal, Padding = new Thickness(14), Child = panou };
            // Focusul logic al ferestrei: îl primește câmpul când fereastra devine activă.
            FocusManager.SetFocusedElement(w, camp);

            async void Trimite()
            {
                string intrebare = camp.Text.Trim();
                bool cuCaptura = bifa?.IsChecked == true;
                if (intrebare.Length == 0 && !cuCaptura) return; // nimic de trimis
                try
                {
                    var fisiere = new List<PuntePagina.Fisier>();
                    if (cuCaptura)
                        fisiere.Add(new PuntePagina.Fisier { Nume = Captura.Nume(), Tip = "image/jpeg", Octeti = jpeg });
                    string cerere = PuntePagina.Cerere(true, intrebare, true, fisiere);
                    w.Close();
                    await trimite(cerere, intrebare);
                }
                catch (Exception ex) { Jurnal.Eroare("intrebare-rapida", ex); }
            }

            buton.Click += (s, e) => Trimite();
            w.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { e.Handled = true; w.Close(); }
                else if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0) { e.Handled = true; Trimite(); }
            };
            return w;
        }
    }
}
