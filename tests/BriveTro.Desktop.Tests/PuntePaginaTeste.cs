/*
 * Tests PuntePagina.Cerere, which builds the JSON request sent to the chat page. Each test parses
 * the output back with JsonCititor and checks the flags, the text and the attached files.
 */
using System.Collections.Generic;
using Xunit;

namespace BriveTro.Desktop.Tests
{
    /// <summary>Întrebarea rapidă: cererea care ajunge în pagina chatului.</summary>
    public class PuntePaginaTeste
    {
        [Fact]
        public void CerereaAjungeIntreagaInPagina()
        {
            // Mixes quotes, a backslash, a newline, a tab and a closing script tag, so any loss in
            // escaping shows up as a mismatch.
            string text = "Probă: „diacritice” ăîșțâ \"ghilimele\" \\ backslash\nrând nou </script>\t";
            var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0x00, 0x22, 0x5C };
            var cerere = JsonCititor.Obiect(PuntePagina.Cerere(true, text, true,
                new[] { new PuntePagina.Fisier { Nume = "ecran-20261218-1040.jpg", Tip = "image/jpeg", Octeti = jpeg } }));

            Assert.Equal(true, cerere["noua"]);
            Assert.Equal(true, cerere["trimite"]);
            Assert.Equal(text, JsonCititor.Text(cerere, "text"));
            var fisier = (Dictionary<string, object>)Assert.Single((List<object>)cerere["fisiere"]);
            Assert.Equal("ecran-20261218-1040.jpg", JsonCititor.Text(fisier, "nume"));
            Assert.Equal("image/jpeg", JsonCititor.Text(fisier, "tip"));
            // The file bytes must come back from the base64 field as exactly the original array.
            Assert.Equal(jpeg, System.Convert.FromBase64String(JsonCititor.Text(fisier, "base64")));
        }

        [Fact]
        public void TextulLungSeTaieLaMaxTextIarFaraFisiereListaEGoala()
        {
            // MaxText + 5 characters go in and only MaxText should come out, while a null file
            // list must still yield an empty "fisiere" array.
            var cerere = JsonCititor.Obiect(PuntePagina.Cerere(false, new string('ă', PuntePagina.MaxText + 5), false, null));
            Assert.Equal(PuntePagina.MaxText, JsonCititor.Text(cerere, "text").Length);
            Assert.Empty((List<object>)cerere["fisiere"]);
        }
    }
}
