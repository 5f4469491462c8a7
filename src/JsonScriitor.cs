using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Scrie JSON din apeluri înlănțuite: Obiect() … GataObiect(), Lista() … GataLista().
    /// Într-o listă, Obiect() deschide un element; într-un obiect, Cheie(k) vine înaintea
    /// unei liste sau a unui obiect din el.
    /// </summary>
    internal sealed class JsonScriitor
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // Pentru fiecare obiect sau listă deschisă: dacă i s-a scris deja ceva (virgula).
        private readonly Stack<bool> _plin = new Stack<bool>();
        private bool _dupaCheie;

        public JsonScriitor Obiect() { Virgula(); _sb.Append('{'); _plin.Push(false); return this; }
        public JsonScriitor Lista() { Virgula(); _sb.Append('['); _plin.Push(false); return this; }
        public JsonScriitor GataObiect() { _plin.Pop(); _sb.Append('}'); return this; }
        public JsonScriitor GataLista() { _plin.Pop(); _sb.Append(']'); return this; }

        public JsonScriitor Cheie(string k)
        {
            Virgula();
            _sb.Append(SirJson(k)).Append(':');
            _dupaCheie = true;
            return this;
        }

        public JsonScriitor Text(string k, string v) { Cheie(k); return Valoare(SirJson(v)); }
        public JsonScriitor Intreg(string k, long n) { Cheie(k); return Valoare(n.ToString(CultureInfo.InvariantCulture)); }
        public JsonScriitor Bool(string k, bool b) { Cheie(k); return Valoare(b ? "true" : "false"); }

        public override string ToString() => _sb.ToString();

        private JsonScriitor Valoare(string json)
        {
            _dupaCheie = false;
            _sb.Append(json);
            return this;
        }

        // Virgula dinaintea unui membru, în afară de primul și de valoarea de după o cheie.
        private void Virgula()
        {
            if (_dupaCheie) { _dupaCheie = false; return; }
            if (_plin.Count == 0) return;
            if (_plin.Pop()) _sb.Append(',');
            _plin.Push(true);
        }

        /// <summary>Șirul între ghilimele, cu ghilimelele, backslash-ul și caracterele de control scăpate; null dă null.</summary>
        public static string SirJson(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2).Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }
    }
}
