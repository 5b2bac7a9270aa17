using System;
using System.IO;
using System.Text;
using Xunit;

namespace Ralnera.Pruebas
{
    // Idioma de las misiones y modo de pantalla: el Option.ini del juego y el registro.
    [Collection("anfitrion")]
    public class OpcionesPruebas
    {
        static string[] Lineas(string f) { return File.ReadAllLines(f, Encoding.GetEncoding(28591)); }

        [Fact]
        public void EscribeOpcionesPoneElIdiomaYRespetaElAntialiasing()
        {
            var i = new Instalador(Anfitrion.Carpeta());
            var ini = Path.Combine(i.Juego, "Option.ini");
            // Sin archivo: se crea con las dos secciones.
            i.EscribeOpciones("es");
            Assert.Equal(new[] { "[GAME_OPTION]", "OtherLangQuest=1", "QuestLang=SPN", "[GRAPHIC SETTING]", "AntiAlising=4" }, Lineas(ini));
            // Con archivo: el idioma se cambia siempre, la clave que falta va bajo su sección y el
            // antialiasing del jugador se queda; lo demás no se toca, ni sus bytes.
            File.WriteAllText(ini, "[GAME_OPTION]\r\nQuestLang=SPN\r\nNombre=\u00d1u\r\n[GRAPHIC SETTING]\r\nAntiAlising=2\r\n", Encoding.GetEncoding(28591));
            i.EscribeOpciones("en");
            Assert.Equal(new[] { "[GAME_OPTION]", "OtherLangQuest=0", "QuestLang=ENG", "Nombre=\u00d1u", "[GRAPHIC SETTING]", "AntiAlising=2" }, Lineas(ini));
        }

        [Fact]
        public void ElModoDePantallaLoGuardaElRegistroHastaQueManda_ScreenSet()
        {
            var ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                @"AppData\LocalLow\DefaultCompany\Ralnera\Option.ini").Replace('\\', Path.DirectorySeparatorChar);
            if (File.Exists(ini)) File.Delete(ini);
            Sistema.PonModoPantalla("ventana");
            Assert.Equal("ventana", Sistema.ModoPantalla);
            Sistema.PonModoPantalla("otro");
            Assert.Equal("ventana", Sistema.ModoPantalla);
            // Sin ScreenSet=1 el archivo del juego no manda ni se toca.
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            File.WriteAllText(ini, "[GRAPHIC SETTING]\r\nWindow=0\r\n");
            Sistema.PonModoPantalla("completa");
            Assert.Equal("completa", Sistema.ModoPantalla);
            Assert.Equal("[GRAPHIC SETTING]\r\nWindow=0\r\n", File.ReadAllText(ini));
            // Con ScreenSet=1 manda el archivo, y el botón lo reescribe.
            File.WriteAllText(ini, "[GRAPHIC SETTING]\r\nScreenSet=1\r\nWindow=1\r\n");
            Assert.Equal("ventana", Sistema.ModoPantalla);
            Sistema.PonModoPantalla("completa");
            Assert.Equal(new[] { "[GRAPHIC SETTING]", "ScreenSet=1", "Window=0" }, Lineas(ini));
            Assert.Equal("completa", Sistema.ModoPantalla);
            File.Delete(ini);
        }
    }
}
