/*
 * Puts the application in the notification area. It provides an icon taken from the process's own
 * executable, a context menu whose actions are callbacks supplied by the caller, balloon notices,
 * and the per-user Run registry value for starting with Windows. Porneste must run first; the
 * other methods do nothing while no icon exists. A balloon click runs _laClic, which only
 * AnuntaRaspuns sets. Anunta and AnuntaActualizarea clear it, and the click handler clears it
 * before running it. IesireCeruta is only ever set, never reset.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BriveTro.Desktop
{
    internal static class Tava
    {
        // Pornirea odată cu Windows: o valoare în HKCU Run.
        private const string CheieRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string NumeRun = "Brivetro";

        private static NotifyIcon? _icon;
        private static bool _anuntat;
        private static Action? _laClic;

        /// <summary>„Ieși din Brivetro" setează, fereastra tratează Closing ca ieșire reală.</summary>
        public static bool IesireCeruta { get; private set; }

        public static void CereIesirea() => IesireCeruta = true;

        public static void Porneste(Action deschide, Action intrebare, Action programe, Action iesi)
        {
            _icon = new NotifyIcon
            {
                Text = NumeRun,
                Icon = Icon.ExtractAssociatedIcon(Process.GetCurrentProcess().MainModule.FileName),
                Visible = true,
            };
            // Scurtatura.Activa is read once while this menu is built, so the hotkey must already
            // be registered for its text to appear beside the quick-question item.
            var meniu = new ContextMenuStrip();
            meniu.Items.Add("Deschide Brivetro", null, (s, e) => deschide());
            // Scurtătura apare în meniu doar dacă s-a putut înregistra.
            meniu.Items.Add(new ToolStripMenuItem("Întrebare rapidă", null,
                (s, e) => intrebare())
            { ShortcutKeyDisplayString = Scurtatura.Activa ? Scurtatura.Text : null });
            meniu.Items.Add("Programe CAD", null, (s, e) => programe());
            meniu.Items.Add(new ToolStripSeparator());
            // Checked is set before the handler is attached, so building the menu never writes the
            // registry. Afterwards CheckOnClick flips the mark and the handler writes the new
            // state; the chat item below works the same way with Agent.Permise.
            var autostart = new ToolStripMenuItem("Pornește odată cu Windows")
            {
                Checked = PornesteCuWindows,
                CheckOnClick = true,
            };
            autostart.CheckedChanged += (s, e) => PornesteCuWindows = autostart.Checked;
            meniu.Items.Add(autostart);
            // Comenzile din chat: opt-in și vizibil în meniu, fiindcă pornesc și
            // închid programe.
            var chat = new ToolStripMenuItem("Permite comenzi din chat (pornește / închide programe)")
            {
                Checked = Agent.Permise,
                CheckOnClick = true,
            };
            chat.CheckedChanged += (s, e) => Agent.Permise = chat.Checked;
            meniu.Items.Add(chat);
            meniu.Items.Add(new ToolStripSeparator());
            meniu.Items.Add("Ieși din Brivetro", null, (s, e) => iesi());
            _icon.ContextMenuStrip = meniu;
            // Only a left click opens the window; a right click is left to the context menu.
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) deschide(); };
            _icon.BalloonTipClicked += (s, e) =>
            {
                // Semnalul se folosește o singură dată — altfel un răspuns mai vechi
                // deschide chatul în mijlocul unui text scris de mână.
                var actiune = _laClic;
                _laClic = null;
                actiune?.Invoke();
            };
        }

        /// <summary>Actualizare gata: comandă în meniul iconiței și un balon.</summary>
        public static void AnuntaActualizarea(string versiune, Action instaleaza)
        {
            if (_icon == null)
                return;
            // Both inserts go to index 0, so the update item ends up first with the separator
            // below it, above "Deschide Brivetro".
            _icon.ContextMenuStrip.Items.Insert(0, new ToolStripSeparator());
            _icon.ContextMenuStrip.Items.Insert(0, new ToolStripMenuItem(
                "Actualizează la " + versiune + " acum", null, (s, e) => instaleaza()));
            // Clearing the pending action keeps a click on this balloon from running an earlier
            // answer's action.
            _laClic = null;
            _icon.ShowBalloonTip(6000, "Brivetro " + versiune + " e gata",
                "Se instalează singur când închizi fereastra, sau acum din meniul iconiței.",
                ToolTipIcon.Info);
        }

        public static void Anunta(string text)
        {
            _laClic = null;
            _icon?.ShowBalloonTip(4000, NumeRun, text, ToolTipIcon.Info);
        }

        /// <summary>Anunță un răspuns gata; clicul pe balon rulează laClic.</summary>
        public static void AnuntaRaspuns(string titlu, string text, Action laClic)
        {
            if (_icon == null)
                return;
            _laClic = laClic;
            _icon.ShowBalloonTip(10000, string.IsNullOrWhiteSpace(titlu) ? "Răspunsul e gata" : titlu,
                string.IsNullOrWhiteSpace(text) ? "Atinge ca să-l citești." : text,
                ToolTipIcon.Info);
        }

        public static void AnuntaAscunderea()
        {
            // _anuntat limits this notice to once per run of the process, and it leaves any
            // pending answer action in place.
            if (_anuntat || _icon == null)
                return;
            _anuntat = true;
            _icon.ShowBalloonTip(5000, "Brivetro rămâne pornit",
                "E lângă ceas: primește actualizările și comenzile tale din chat (pornește / închide programe CAD). Ieși de tot din meniul iconiței.",
                ToolTipIcon.Info);
        }

        public static void Opreste()
        {
            if (_icon == null)
                return;
            // Hiding the icon before Dispose takes it out of the notification area at once.
            _icon.Visible = false;
            _icon.Dispose();
            _icon = null;
        }

        /// <summary>Valoarea din Run: calea exe-ului între ghilimele + --ascuns.</summary>
        public static bool PornesteCuWindows
        {
            get
            {
                using var k = Registry.CurrentUser.OpenSubKey(CheieRun);
                var v = k?.GetValue(NumeRun) as string;
                // Any non-empty value counts as enabled; the stored path is not compared with the
                // current executable.
                return v != null && v.Length > 0;
            }
            set
            {
                try
                {
                    // CreateSubKey opens the key or creates it, and DeleteValue with false does
                    // not throw when the value is already gone. The quotes keep an exe path
                    // containing spaces as one argument ahead of --ascuns.
                    using var k = Registry.CurrentUser.CreateSubKey(CheieRun);
                    if (value)
                        k.SetValue(NumeRun, "\"" + Process.GetCurrentProcess().MainModule.FileName + "\" --ascuns");
                    else
                        k.DeleteValue(NumeRun, false);
                    Jurnal.Scrie("tava: pornirea odata cu Windows " + (value ? "pornita" : "oprita"));
                }
                catch (Exception ex)
                {
                    // Failures go to Jurnal.Eroare and are swallowed, so the menu check mark can
                    // stay toggled while the registry is unchanged.
                    Jurnal.Eroare("tava.pornire", ex);
                }
            }
        }
    }
}
