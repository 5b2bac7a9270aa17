using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Xunit;

namespace Ralnera.Pruebas
{
    // La cuenta (Cuentas.Pide) y el inicio de sesión con Google, contra el servidor sustituto.
    [Collection("anfitrion")]
    public class CuentasPruebas
    {
        readonly Anfitrion anfitrion;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with a new Servidor for
        /// version 1.0 and no saved session.
        /// </summary>
        public CuentasPruebas(Anfitrion anfitrion)
        {
            this.anfitrion = anfitrion;
            anfitrion.Publica("1.0", new Dictionary<string, string> { { "Ralnera.exe", "juego" } });
            Cuentas.Olvida();
        }

        /// <summary>
        /// Arguments are read as key, value pairs: Cuerpo("a", "1", "b", "2") gives {a: "1", b:
        /// "2"}; an odd count throws on the last key.
        /// </summary>
        static Dictionary<string, object> Cuerpo(params string[] pares)
        {
            var d = new Dictionary<string, object>();
            for (var i = 0; i < pares.Length; i += 2) d[pares[i]] = pares[i + 1];
            return d;
        }

        // Una petición de navegador, sin seguir redirecciones: el estado y la respuesta.
        static int Navega(string url, out string texto, out string destino, string formulario = null)
        {
            var r = (HttpWebRequest)WebRequest.Create(url);
            // With redirects off, a 302 and its Location header reach the caller, which Decide
            // needs; the proxy is cleared so requests go straight to 127.0.0.1.
            r.AllowAutoRedirect = false;
            r.Proxy = null;
            if (formulario != null)
            {
                r.Method = "POST";
                r.ContentType = "application/x-www-form-urlencoded";
                var b = Encoding.UTF8.GetBytes(formulario);
                using (var s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException e) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var l = new StreamReader(resp.GetResponseStream()))
            {
                texto = l.ReadToEnd();
                destino = resp.Headers["Location"];
                return (int)resp.StatusCode;
            }
        }

        static Dictionary<string, string> Pregunta(string url)
        {
            // Turns a URL's query into a dictionary, so Espera's callbacks can read redirect_uri,
            // state and code_challenge.
            var q = HttpUtility.ParseQueryString(new Uri(url).Query);
            return q.AllKeys.ToDictionary(k => k, k => q[k]);
        }

        [Fact]
        public void SoloSePidenGetYPostARutasDeApi()
        {
            // Con el servidor escuchando, un 400 sólo puede venir de la negativa local.
            Assert.Equal(400, Cuentas.Pide("PUT", "/api/sesion", null).estado);
            // A path outside /api/, an empty path segment and a null path are refused locally in
            // the same way as the PUT.
            Assert.Equal(400, Cuentas.Pide("GET", "/descargas/version.json", null).estado);
            Assert.Equal(400, Cuentas.Pide("GET", "/api//sesion", null).estado);
            Assert.Equal(400, Cuentas.Pide("GET", null, null).estado);
            Assert.True(Cuentas.Pide("GET", "/api/sesion", null).Bien);
        }

        [Fact]
        public void EntrarGuardaLaSesionCifradaYOlvidarLaQuita()
        {
            var archivo = AjustesCuentas.Archivo;
            // Before signing in, the permission request and a wrong password both give 401.
            Assert.Equal(401, Cuentas.Pide("POST", "/api/lanzador/permiso", Cuerpo("plataforma", "win")).estado);
            Assert.Equal(401, Cuentas.Pide("POST", "/api/entrar", Cuerpo("correo", Anfitrion.Correo, "clave", "mala")).estado);
            Cuentas.Olvida();
            // Sin csrf, el POST va precedido de GET /api/sesion; si no, el servidor daría 403.
            var r = Cuentas.Pide("POST", "/api/entrar", Cuerpo("correo", Anfitrion.Correo, "clave", Anfitrion.Clave));
            Assert.True(r.Bien);
            Assert.Equal(Anfitrion.Correo, r.Texto("cuenta"));
            // The file is decrypted with the current user's DPAPI key; finding "sesion" inside but
            // not in the raw bytes shows the file is stored encrypted.
            var guardado = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(archivo), null, DataProtectionScope.CurrentUser));
            Assert.Contains("\"sesion\"", guardado);
            Assert.DoesNotContain("sesion", Encoding.UTF8.GetString(File.ReadAllBytes(archivo)));
            var p = Cuentas.Pide("POST", "/api/lanzador/permiso", Cuerpo("plataforma", "win"));
            Assert.True(p.Bien);
            // The permission comes back as base64 of exactly 32 bytes.
            Assert.Equal(32, Convert.FromBase64String(p.Texto("permiso")).Length);
            Cuentas.Olvida();
            // Olvida deletes the file as well as the session in memory, so the next permission
            // request is refused again.
            Assert.False(File.Exists(archivo));
            Assert.Equal(401, Cuentas.Pide("POST", "/api/lanzador/permiso", Cuerpo("plataforma", "win")).estado);
        }

        // Como al abrir otra vez el lanzador: la sesión sólo está en el archivo.
        static void Reabre()
        {
            // Olvida would delete the file, so its bytes are read first and written back
            // afterwards. The private static field cargada is then reset by reflection, so Cuentas
            // treats the session as not yet loaded.
            var guardado = File.ReadAllBytes(AjustesCuentas.Archivo);
            Cuentas.Olvida();
            File.WriteAllBytes(AjustesCuentas.Archivo, guardado);
            typeof(Cuentas).GetField("cargada", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
        }

        [Fact]
        public void LaSesionGuardadaQueElServidorOlvidoLaSustituyeLaNueva()
        {
            var permiso = Cuerpo("plataforma", "win");
            Assert.True(Cuentas.Pide("POST", "/api/entrar", Cuerpo("correo", Anfitrion.Correo, "clave", Anfitrion.Clave)).Bien);
            Reabre();
            // After the reopen, the session read from the file is still accepted.
            Assert.True(Cuentas.Pide("POST", "/api/lanzador/permiso", permiso).Bien);
            // El servidor olvida las sesiones: la guardada ya no vale y entrar de nuevo la sustituye.
            anfitrion.Publica("1.0", new Dictionary<string, string> { { "Ralnera.exe", "juego" } });
            // The new Servidor does not know the saved session, so the request gets 401.
            Assert.Equal(401, Cuentas.Pide("POST", "/api/lanzador/permiso", permiso).estado);
            Assert.True(Cuentas.Pide("POST", "/api/entrar", Cuerpo("correo", Anfitrion.Correo, "clave", Anfitrion.Clave)).Bien);
            Assert.True(Cuentas.Pide("POST", "/api/lanzador/permiso", permiso).Bien);
            Reabre();
            // A second reopen shows that the file now holds the new session, not the old one.
            Assert.True(Cuentas.Pide("POST", "/api/lanzador/permiso", permiso).Bien);
        }

        // Empieza con un navegador de mentira: abre sólo apunta la dirección; el resultado llega aquí.
        static Dictionary<string, object> Espera(Google g, Action<string> navegador)
        {
            // The open callback only records the URL, so url must already be set when Empieza
            // returns. The done callback stores the result and releases the wait, which gives up
            // after 10 seconds.
            Dictionary<string, object> fin = null;
            var listo = new ManualResetEventSlim();
            string url = null;
            g.Empieza("ralnera", "es", u => url = u, r => { fin = r; listo.Set(); });
            navegador(url);
            Assert.True(listo.Wait(10000));
            return fin;
        }

        [Fact]
        public void LaVueltaDeGoogleSoloValeConSuEstado()
        {
            var g = new Google();
            Dictionary<string, string> q = null;
            var fin = Espera(g, url =>
            {
                q = Pregunta(url);
                Assert.StartsWith(AjustesCuentas.Google + "?", url);
                string t, d;
                // The return address answers only when the state matches and a code is present. A
                // wrong state gives 404, the right state alone also gives 404, and the state with
                // code c2 gives 200.
                Assert.Equal(404, Navega(q["redirect_uri"] + "/?state=otro&code=c1", out t, out d));
                Assert.Equal(404, Navega(q["redirect_uri"] + "/?state=" + q["state"], out t, out d));
                Assert.Equal(200, Navega(q["redirect_uri"] + "/?state=" + q["state"] + "&code=c2", out t, out d));
            });
            Assert.Equal(true, fin["ok"]);
            Assert.Equal("c2", fin["codigo"]);
            Assert.Equal(q["redirect_uri"], fin["vuelta"]);
            // The challenge must be base64url of the SHA-256 of the verifier's ASCII bytes, with
            // '+' and '/' swapped and padding removed.
            using (var sha = SHA256.Create())
                Assert.Equal(q["code_challenge"], Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes((string)fin["verificador"])))
                    .Replace('+', '-').Replace('/', '_').Replace("=", ""));
            // Cancelling while the sign-in waits ends it with motivo "cancelado".
            fin = Espera(g, url => g.Cancela());
            Assert.Equal("cancelado", fin["motivo"]);
        }

        // El navegador por la página de permisos de Google: la abre y manda su formulario.
        static Action<string> Decide(string decision)
        {
            // Scrapes the page's hidden fields, HTML-decodes their values and URL-encodes them
            // again. It posts them with a name and the decision, expects a 302 to the loopback
            // return address, and follows it by hand.
            return url =>
            {
                string pagina, destino;
                Assert.Equal(200, Navega(url, out pagina, out destino));
                var campos = Regex.Matches(pagina, "type=hidden name=(\\w+) value=\"([^\"]*)\"").Cast<Match>()
                    .Select(m => m.Groups[1].Value + "=" + Uri.EscapeDataString(HttpUtility.HtmlDecode(m.Groups[2].Value)));
                Assert.Equal(302, Navega(AjustesCuentas.Origen + "/google/auth", out pagina, out destino,
                    string.Join("&", campos) + "&nombre=Berta&decision=" + decision));
                Assert.Equal(200, Navega(destino, out pagina, out destino));
            };
        }

        [Fact]
        public void GoogleDaUnaSesionConElCodigoYSuVerificador()
        {
            var g = new Google();
            var fin = Espera(g, Decide("permitir"));
            Assert.Equal(true, fin["ok"]);
            // The code, verifier and return address from the sign-in are what /api/google needs to
            // create the session.
            var cuerpo = Cuerpo("codigo", (string)fin["codigo"], "verificador", (string)fin["verificador"], "vuelta", (string)fin["vuelta"]);
            var r = Cuentas.Pide("POST", "/api/google", cuerpo);
            Assert.True(r.Bien);
            Assert.Equal("Berta", r.Texto("cuenta"));
            // El código vale una vez.
            Assert.Equal(400, Cuentas.Pide("POST", "/api/google", cuerpo).estado);
            // Denying on the consent page also ends the sign-in as "cancelado".
            Assert.Equal("cancelado", Espera(g, Decide("denegar"))["motivo"]);
        }
    }
}
