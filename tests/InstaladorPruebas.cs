/*
 * Runs the Instalador against versions published by the fixture. The cases are a fresh install,
 * repair, update, reuse of files already present, a file that fails its hash, the stored manifest
 * and an entry that leaves the folder. Each test publishes first and then uses a new folder from
 * Anfitrion.Carpeta, so no install state carries over. Where a test needs an exact reply, Sirve
 * replaces the Servidor with fixed answers for version.json and the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Ralnera.Pruebas
{
    // Instalar, comprobar, reparar y actualizar contra lo que publica el servidor sustituto.
    [Collection("anfitrion")]
    public class InstaladorPruebas
    {
        readonly Anfitrion anfitrion;
        public InstaladorPruebas(Anfitrion anfitrion) { this.anfitrion = anfitrion; }

        /// <summary>
        /// Versions differ only in datos.bin; Juego.dll is always 5000 bytes of 'm', so the reuse
        /// test can plant an identical copy.
        /// </summary>
        static Dictionary<string, string> Version(string datos)
        {
            return new Dictionary<string, string> {
                { "Ralnera.exe", "juego" },
                { "Ralnera_Data/datos.bin", datos },
                { "Ralnera_Data/Managed/Juego.dll", new string('m', 5000) } };
        }

        [Fact]
        public void InstalaEnUnaCarpetaVacia()
        {
            anfitrion.Publica("1.0", Version("primeros datos"));
            var i = new Instalador(Anfitrion.Carpeta());
            Assert.Null(i.VersionInstalada);
            var avances = new List<Progreso>();
            // The lock keeps the list whole if progress is reported from more than one thread.
            i.AlProgreso = p => { lock (avances) avances.Add(p); };
            i.Instala("es");
            Assert.Equal("juego", File.ReadAllText(i.Ejecutable));
            Assert.Equal("primeros datos", File.ReadAllText(Path.Combine(i.Juego, "Ralnera_Data", "datos.bin")));
            // Installing with "es" also writes QuestLang=SPN into the game's Option.ini.
            Assert.Contains("QuestLang=SPN", File.ReadAllText(Path.Combine(i.Juego, "Option.ini")));
            Assert.Contains("\"version\":\"1.0\"", File.ReadAllText(Path.Combine(i.Carpeta, "instalado.json")));
            Assert.Equal("1.0", i.VersionInstalada);
            Assert.False(i.Interrumpida);
            Assert.True(i.Intacto(Instalador.PideManifiesto(i.Carpeta)));
            var ultimo = avances.Last();
            // In the last report all 3 files are done, and because nothing was on disk beforehand,
            // everything counted in total had to be downloaded.
            Assert.Equal(3, ultimo.archivos);
            Assert.Equal(ultimo.total, ultimo.hecho);
            Assert.Equal(ultimo.total, ultimo.porBajar);
        }

        [Fact]
        public void UnArchivoCambiadoNoEstaIntactoYRepararLoDevuelve()
        {
            anfitrion.Publica("1.0", Version("primeros datos"));
            var i = new Instalador(Anfitrion.Carpeta());
            i.Instala("es");
            var datos = Path.Combine(i.Juego, "Ralnera_Data", "datos.bin");
            // The new text has the same length as the old one, so Intacto must notice changed
            // content, not only a changed size.
            File.WriteAllText(datos, "PRIMEROS DATOS");
            Assert.False(i.Intacto(Instalador.PideManifiesto(i.Carpeta)));
            // The true argument asks for a repair, which restores the published bytes.
            i.Instala("es", true);
            Assert.Equal("primeros datos", File.ReadAllText(datos));
            Assert.True(i.Intacto(Instalador.PideManifiesto(i.Carpeta)));
        }

        [Fact]
        public void UnaVersionNuevaSeVeYSeInstalaEncima()
        {
            anfitrion.Publica("1.0", Version("primeros datos"));
            var i = new Instalador(Anfitrion.Carpeta());
            i.Instala("en");
            anfitrion.Publica("1.1", Version("datos nuevos"));
            // The manifest is fetched after 1.1 is published, so Falta reports the version as
            // missing while 1.0 is installed.
            var m = Instalador.PideManifiesto(i.Carpeta);
            Assert.True(i.Falta(m.version));
            i.Instala("en");
            Assert.Equal("1.1", i.VersionInstalada);
            Assert.False(i.Falta(m.version));
            Assert.Equal("datos nuevos", File.ReadAllText(Path.Combine(i.Juego, "Ralnera_Data", "datos.bin")));
            Assert.True(i.Intacto(m));
        }

        [Fact]
        public void LoQueYaEstaConOtroNombreSeReutiliza()
        {
            anfitrion.Publica("1.0", Version("primeros datos"));
            var i = new Instalador(Anfitrion.Carpeta());
            // A byte-identical copy of Juego.dll sits under another name and folder before the
            // install.
            Directory.CreateDirectory(Path.Combine(i.Juego, "viejo"));
            File.WriteAllText(Path.Combine(i.Juego, "viejo", "Juego.dll.bak"), new string('m', 5000));
            Progreso ultimo = null;
            i.AlProgreso = p => ultimo = p;
            i.Instala("es");
            Assert.Equal(new string('m', 5000), File.ReadAllText(Path.Combine(i.Juego, "Ralnera_Data", "Managed", "Juego.dll")));
            // Sólo se bajó lo demás.
            Assert.Equal(ultimo.total - 5000, ultimo.porBajar);
            Assert.True(i.Intacto(Instalador.PideManifiesto(i.Carpeta)));
        }

        [Fact]
        public void UnArchivoQueNoCumpleSuHuellaSeReintentaYFalla()
        {
            var publicado = anfitrion.Publica("1.0", Version("primeros datos"));
            // datos.bin is overwritten after publishing, so what is served no longer matches its
            // hash in the manifest.
            File.WriteAllText(Path.Combine(publicado, "Ralnera_Data", "datos.bin"), "otros datos");
            var i = new Instalador(Anfitrion.Carpeta());
            var e = Assert.Throws<Fallo>(() => i.Instala("es"));
            Assert.Equal("red", e.Clave);
            Assert.Contains("Ralnera_Data/datos.bin", e.Message);
            // Neither datos.bin nor any file starting with that name is left behind, and the
            // install counts as interrupted without a version.
            Assert.Empty(Directory.GetFiles(Path.Combine(i.Juego, "Ralnera_Data"), "datos.bin*"));
            Assert.Null(i.VersionInstalada);
            Assert.True(i.Interrumpida);
        }

        [Fact]
        public void ElManifiestoGuardadoValeMientrasNoCambieLaPublicacion()
        {
            anfitrion.Publica("1.0", Version("primeros datos"));
            var carpeta = Anfitrion.Carpeta();
            Directory.CreateDirectory(carpeta);
            // The first call downloads the manifest and keeps a copy in the folder.
            Assert.Equal(3, Instalador.PideManifiesto(carpeta).archivos.Count);
            var version = Red.Texto(Ajustes.Base + "/descargas/version.json");
            // El mismo version.json sin manifiesto que bajar: vale la copia; otra hora de publicación, no.
            using (anfitrion.Sirve(new Dictionary<string, string> { { "/descargas/version.json", version } }))
                Assert.Equal(3, Instalador.PideManifiesto(carpeta).archivos.Count);
            // Prepending "1" to the publicado value makes the stored copy stale, and Sirve has no
            // manifest to serve, so the call fails with "red".
            using (anfitrion.Sirve(new Dictionary<string, string> { { "/descargas/version.json", version.Replace("\"publicado\":\"", "\"publicado\":\"1") } }))
                Assert.Equal("red", Assert.Throws<Fallo>(() => Instalador.PideManifiesto(carpeta)).Clave);
        }

        [Fact]
        public void UnManifiestoQueSaleDeLaCarpetaSeRechaza()
        {
            // The one entry's path climbs out of the install folder with "../".
            var manifiesto = "{\"version\":\"9\",\"archivos\":[{\"ruta\":\"../fuera.bin\",\"sha256\":\"" + new string('a', 64) + "\",\"tamano\":1}]}";
            using (anfitrion.Sirve(new Dictionary<string, string> {
                { "/descargas/version.json", "{\"plataformas\":{\"StandaloneWindows64\":{\"version\":\"9\",\"manifiesto\":\"http://otro/descargas/m.json\"}}}" },
                { "/descargas/m.json", manifiesto } }))
            {
                var i = new Instalador(Anfitrion.Carpeta());
                var e = Assert.Throws<Fallo>(() => i.Instala("es"));
                // The manifest is refused with clave "otro", and nothing is written outside the
                // folder.
                Assert.Equal("otro", e.Clave);
                Assert.False(File.Exists(Path.Combine(i.Carpeta, "fuera.bin")));
            }
        }
    }
}
