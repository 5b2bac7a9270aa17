using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Ralnera
{
    // Respuesta del servicio de cuentas, con el JSON ya leído (Red).
    public class Respuesta
    {
        public int estado;      // el estado HTTP devuelto; 0 si no hubo respuesta
        public object Payload;

        public Dictionary<string, object> Datos { get { return Payload as Dictionary<string, object>; } }

        public bool Bien
        {
            get
            {
                object ok;
                // All three must hold: status 200, a JSON object, and an "ok" field that is the
                // boolean true; the string "true" does not count.
                return estado == 200 && Datos != null &&
                       Datos.TryGetValue("ok", out ok) && ok is bool && (bool)ok;
            }
        }

        public string Texto(string campo)
        {
            object v;
            if (Datos == null || !Datos.TryGetValue(campo, out v)) return null;
            return v as string;
        }
    }

    // Llamadas al servicio de cuentas del jugador, con su sesión y su llave csrf.
    public static class Cuentas
    {
        // Una llamada cada vez.
        static readonly object candado = new object();

        // Cajón de galletas propio, aparte del de Red.
        static readonly CookieContainer caja = new CookieContainer();
        static bool cargada;

        static List<Cookie> Galletas()
        {
            // Only cookies sent under /api/ are counted, and expired ones are dropped, so cookies
            // marked expired by Olvida disappear from here.
            return caja.GetCookies(new Uri(AjustesCuentas.Base + "/api/")).Cast<Cookie>().Where(g => !g.Expired).ToList();
        }

        static string Csrf()
        {
            var csrf = Galletas().FirstOrDefault(x => x.Name == "csrf" || x.Name == "__Host-csrf");
            return csrf != null ? csrf.Value : null;
        }

        static void Carga()
        {
            if (cargada) return;
            // Set before reading, so a missing or broken file is tried only once per process.
            cargada = true;
            // Si el archivo falta o está dañado se empieza sin sesión.
            try
            {
                var claro = ProtectedData.Unprotect(File.ReadAllBytes(AjustesCuentas.Archivo), null, DataProtectionScope.CurrentUser);
                object guardadas;
                // The file maps origin to cookies; cookies stored for a different origin are
                // ignored, so changing RALNERA_CUENTAS starts without a session.
                if (!Red.Json<Dictionary<string, object>>(Encoding.UTF8.GetString(claro)).TryGetValue(AjustesCuentas.Origen, out guardadas)) return;
                // Con el dominio y la ruta con que las pone el servicio: una galleta nueva sustituye a la guardada.
                foreach (KeyValuePair<string, object> g in (Dictionary<string, object>)guardadas)
                    caja.Add(AjustesCuentas.Base, new Cookie(g.Key, (string)g.Value, AjustesCuentas.Base.AbsolutePath) { Secure = AjustesCuentas.Base.Scheme == "https" });
            }
            catch (Exception) { }
        }

        static void Guarda()
        {
            try
            {
                var utiles = new Dictionary<string, string>();
                // Only non-empty cookies whose names end in "sesion" or "csrf" are kept, which
                // also covers prefixed names such as "__Host-csrf".
                foreach (Cookie g in Galletas()) if (g.Value.Length > 0 && (g.Name.EndsWith("sesion") || g.Name.EndsWith("csrf"))) utiles[g.Name] = g.Value;
                var f = AjustesCuentas.Archivo;
                if (!utiles.Keys.Any(k => k.EndsWith("sesion")))        // ya no hay sesión que guardar
                {
                    if (File.Exists(f)) File.Delete(f);
                    return;
                }
                var json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { AjustesCuentas.Origen, utiles } });
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllBytes(f, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }

        public static void Olvida()
        {
            lock (candado)
            {
                Carga();
                // Marking them expired hides them from Galletas at once; deleting the file keeps a
                // later process from loading them again.
                foreach (Cookie g in Galletas()) g.Expired = true;
                try { if (File.Exists(AjustesCuentas.Archivo)) File.Delete(AjustesCuentas.Archivo); }
                catch (Exception) { }
            }
        }

        // Los únicos destinos son las rutas /api/ de la cuenta.
        public static Respuesta Pide(string metodo, string ruta, object cuerpo)
        {
            // Anything other than GET or POST to a lowercase /api/ path gets a local 400 with no
            // network call; the pattern allows "//", so it is refused separately.
            if ((metodo != "GET" && metodo != "POST") || ruta == null || !Regex.IsMatch(ruta, @"\A/api/[a-z0-9_/-]+\z") || ruta.Contains("//"))
                return new Respuesta { estado = 400 };
            lock (candado)
            {
                Carga();
                // With no csrf cookie held, a GET /api/sesion goes first so any csrf cookie it
                // sets is sent with the POST; its own result is discarded.
                if (metodo == "POST" && Csrf() == null) Envia("GET", "/api/sesion", null);
                return Envia(metodo, ruta, cuerpo);
            }
        }

        static Respuesta Envia(string metodo, string ruta, object cuerpo)
        {
            try
            {
                var pedido = Red.Pide(AjustesCuentas.Base + ruta);
                pedido.Method = metodo;
                pedido.CookieContainer = caja;
                // A redirect comes back as its own status and never counts as Bien.
                pedido.AllowAutoRedirect = false;
                if (metodo == "POST")
                {
                    pedido.Headers["Origin"] = AjustesCuentas.Origen;
                    pedido.Headers["x-csrf"] = Csrf() ?? "";
                    pedido.ContentType = "application/json";
                    var bytes = Encoding.UTF8.GetBytes(cuerpo == null ? "{}" : new JavaScriptSerializer().Serialize(cuerpo));
                    pedido.ContentLength = bytes.Length;
                    using (var flujo = pedido.GetRequestStream()) flujo.Write(bytes, 0, bytes.Length);
                }
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)pedido.GetResponse(); }
                catch (WebException e)
                {
                    // Error statuses arrive as WebException; their body is still read and returned
                    // with the status.
                    resp = e.Response as HttpWebResponse;
                    if (resp == null) return new Respuesta { estado = 0 };                // la cuenta ni ha respondido
                }
                using (resp)
                using (var lector = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    var texto = lector.ReadToEnd();
                    // Runs after every answer, errors included, so cookies any response sets or
                    // clears reach the file.
                    Guarda();                                          // conserva el csrf y el de la sesión
                    object d = null;
                    // A body that is not a JSON object leaves Payload null.
                    try { d = Red.Json<Dictionary<string, object>>(texto); } catch (Exception) { }
                    return new Respuesta { estado = (int)resp.StatusCode, Payload = d };
                }
            }
            catch (WebException) { return new Respuesta { estado = 0 }; }
            catch (IOException) { return new Respuesta { estado = 0 }; }
        }
    }
}
