using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BriveTro.Desktop
{
    /// <summary>
    /// Citește JSON: obiectele ca Dictionary&lt;string, object&gt;, listele ca List&lt;object&gt;,
    /// apoi șiruri, numere (long sau double), bool și null. Textul stricat aruncă FormatException.
    /// </summary>
    internal sealed class JsonCititor
    {
        private readonly string _s;
        private int _i;

        private JsonCititor(string s) { _s = s ?? ""; }

        public static Dictionary<string, object> Obiect(string json)
        {
            var c = new JsonCititor(json);
            c.Spatii();
            var d = c.Valoare() as Dictionary<string, object>;
            c.Spatii();
            if (d == null || c._i != c._s.Length) throw new FormatException("JSON-ul nu e un obiect întreg.");
            return d;
        }

        /// <summary>Șirul de la cheia k; "" când lipsește sau e null.</summary>
        public static string Text(Dictionary<string, object> d, string k) =>
            d != null && d.TryGetValue(k, out var v) && v is string s ? s : "";

        /// <summary>Numărul întreg de la cheia k; null când lipsește.</summary>
        public static int? Intreg(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.TryGetValue(k, out var v)) return null;
            if (v is long l) return (int)l;
            if (v is double x) return (int)x;
            return null;
        }

        private object Valoare()
        {
            if (_i >= _s.Length) throw Gresit();
            switch (_s[_i])
            {
                case '{':
                    var d = new Dictionary<string, object>();
                    _i++; Spatii();
                    if (Urmeaza('}')) return d;
                    do
                    {
                        Spatii();
                        if (_i >= _s.Length || _s[_i] != '"') throw Gresit();
                        string k = Sir();
                        Spatii();
                        if (!Urmeaza(':')) throw Gresit();
                        Spatii();
                        d[k] = Valoare();
                        Spatii();
                    } while (Urmeaza(','));
                    if (!Urmeaza('}')) throw Gresit();
                    return d;
                case '[':
                    var l = new List<object>();
                    _i++; Spatii();
                    if (Urmeaza(']')) return l;
                    do
                    {
                        Spatii();
                        l.Add(Valoare());
                        Spatii();
                    } while (Urmeaza(','));
                    if (!Urmeaza(']')) throw Gresit();
                    return l;
                case '"':
                    return Sir();
                case 't': return Cuvant("true", true);
                case 'f': return Cuvant("false", false);
                case 'n': return Cuvant("null", null);
                default:
                    return Numar();
            }
        }

        private string Sir()
        {
            _i++; // ghilimeaua de deschidere
            var sb = new StringBuilder();
            while (_i < _s.Length)
            {
                char c = _s[_i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (_i >= _s.Length) break;
                char e = _s[_i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int u))
                            throw Gresit();
                        sb.Append((char)u);
                        _i += 4;
                        break;
                    default: throw Gresit();
                }
            }
            throw Gresit();
        }

        private object Numar()
        {
            int start = _i;
            while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
            string n = _s.Substring(start, _i - start);
            if (long.TryParse(n, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long l)) return l;
            if (n.Length > 0 && double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)) return x;
            throw Gresit();
        }

        private object Cuvant(string cuvant, object valoare)
        {
            if (string.CompareOrdinal(_s, _i, cuvant, 0, cuvant.Length) != 0) throw Gresit();
            _i += cuvant.Length;
            return valoare;
        }

        private bool Urmeaza(char c)
        {
            if (_i < _s.Length && _s[_i] == c) { _i++; return true; }
            return false;
        }

        private void Spatii()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++;
        }

        private FormatException Gresit() => new FormatException("JSON stricat la poziția " + _i + ".");
    }
}
