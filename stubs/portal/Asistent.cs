// Asistent.cs - a stand-in, for tests and trial runs, for the program's web servers (the public
// site, the account portal and the /mobil server), bound to 127.0.0.1. This part: the chat page
// /asistent that the window opens; the account's real chat is not rebuilt.
using System.Text;

namespace BriveTro.Portal
{
    public sealed partial class Portal
    {
        // window.daltelorPrimeste primește întrebarea rapidă; DALTELOR e puntea pusă de fereastră.
        private const string Asistent = @"<!doctype html>
<!-- A stand-in, for trial runs, for the account portal's chat page (/asistent); the real chat is not rebuilt. -->
<html lang=""ro"">
<head><meta charset=""utf-8""><title>Chatul portalului de probă</title></head>
<body>
<h1>Chatul portalului de probă</h1>
<p id=""jeton"">Fără puntea aplicației (window.DALTELOR).</p>
<p><a id=""deschide"" href=""/desktop/catalog.json"">Catalogul add-on-urilor, în browser</a></p>
<div id=""primite""></div>
<script>
function adauga(parinte, tag, text) {
  var e = document.createElement(tag);
  if (text !== undefined) e.textContent = text;
  parinte.appendChild(e);
  return e;
}
window.daltelorPrimeste = function (o) {
  var d = adauga(document.getElementById('primite'), 'div');
  adauga(d, 'p', o.text || '');
  var lista = adauga(d, 'ul');
  (o.fisiere || []).forEach(function (f) {
    var b = f.base64 || '', octeti = b.length / 4 * 3 - (b.slice(-2) === '==' ? 2 : b.slice(-1) === '=' ? 1 : 0);
    adauga(lista, 'li', f.nume + ' (' + f.tip + ', ' + octeti + ' octeți)');
  });
  return Promise.resolve(true);
};
if (window.DALTELOR) {
  DALTELOR.Jeton().then(function (r) {
    var j = {};
    try { j = JSON.parse(r); } catch (e) { }
    document.getElementById('jeton').textContent = j.jeton ? 'Jetonul asistentului a venit.' : 'Fără jeton: ' + (j.mesaj || r);
  });
}
document.getElementById('deschide').onclick = function () {
  if (window.DALTELOR) DALTELOR.Deschide(this.href);
  return !window.DALTELOR;
};
</script>
</body>
</html>
";

        // GET /asistent (orice interogare): pagina chatului.
        private static void PaginaAsistent(Cerere r) =>
            r.Scrie(200, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(Asistent));
    }
}
