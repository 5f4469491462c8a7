/*
 * Registers Ctrl+Alt+Space as a system-wide hotkey on a hidden message-only window and runs a
 * stored callback each time Windows reports the keypress. Inregistreaza creates the window, hooks
 * its message procedure and records in Activa whether registration succeeded. Opreste releases
 * both, and all state is shared through static fields.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace BriveTro.Desktop
{
    /// <summary>Scurtătura globală pentru „Întrebare rapidă", înregistrată la Windows:
    /// apăsarea sosește ca mesaj WM_HOTKEY.</summary>
    internal static class Scurtatura
    {
        public const string Text = "Ctrl+Alt+Space";
        private const int Id = 161;
        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        /// <summary>
        /// MOD_NOREPEAT keeps a held key combination from producing repeated hotkey messages.
        /// </summary>
        private const uint MOD_NOREPEAT = 0x4000;
        private const uint VK_SPACE = 0x20;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr h, int id, uint mod, uint vk);
        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr h, int id);

        private static HwndSource _sursa;
        private static Action _apasata;
        public static bool Activa { get; private set; }

        public static bool Inregistreaza(Action apasata)
        {
            _apasata = apasata;
            try
            {
                // Fereastră-mesaj (parent -3): nu apare în bara de programe.
                _sursa = new HwndSource(new HwndSourceParameters("BriveTro.Scurtatura")
                {
                    ParentWindow = new IntPtr(-3),
                    WindowStyle = 0,
                });
                _sursa.AddHook(Hook);
                // SetLastError on the import is what lets GetLastWin32Error below report why
                // registration failed.
                Activa = RegisterHotKey(_sursa.Handle, Id,
                    MOD_CONTROL | MOD_ALT | MOD_NOREPEAT, VK_SPACE);
                Jurnal.Scrie($"scurtatura: {Text}"
                    + (Activa ? " inregistrata" : $" OCUPATA de alt program ({Marshal.GetLastWin32Error()})"));
            }
            catch (Exception ex)
            {
                Jurnal.Eroare("scurtatura", ex);
                Activa = false;
            }
            return Activa;
        }

        public static void Opreste()
        {
            if (_sursa == null)
                return;
            // Only a successful registration is undone, but the window is disposed either way.
            if (Activa)
                UnregisterHotKey(_sursa.Handle, Id);
            _sursa.Dispose();
            _sursa = null;
            Activa = false;
        }

        private static IntPtr Hook(IntPtr h, int msg, IntPtr w, IntPtr l, ref bool tratat)
        {
            // wParam carries the hotkey id, so only this registration is handled. A throwing
            // callback is caught, so the exception does not escape into the window's message
            // processing.
            if (msg == WM_HOTKEY && w.ToInt32() == Id)
            {
                tratat = true;
                try { _apasata?.Invoke(); }
                catch (Exception ex) { Jurnal.Eroare("scurtatura.apasata", ex); }
            }
            return IntPtr.Zero;
        }
    }
}
