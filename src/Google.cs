/*
 * Runs a Google sign-in with PKCE. Empieza makes a random verifier and state, listens on a
 * loopback port chosen by the system, and opens the consent page, whose redirect points back to
 * that port. A background thread, Atiende, answers connections until one carries the matching
 * state. That callback, the three-minute timer, Cancela and a failure to open the page all end
 * through Termina, which delivers the result once and stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Ralnera
{
    // Inicio de sesión con Google: abre la página de permisos en el navegador y
    // recibe el código de vuelta en un puerto local de esta máquina (con PKCE).
    public class Google
    {
        readonly object candado = new object();
        TcpListener escucha;
        /// <summary>
        /// Callback of the sign-in in progress; set to null once delivered, which is what lets
        /// Termina run it only once.
        /// </summary>
        Action<Dictionary<string, object>> fin;
        Timer plazo;

        /// <summary>
        /// Unpadded base64url, as PKCE needs: 32 bytes give 44 standard characters, which become 43
        /// once the single '=' is dropped; 16 bytes give 22.
        /// </summary>
        static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        static string Azar(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return Base64Url(b);
        }

        public void Cancela() { Termina(null, Motivo("cancelado")); }

        static Dictionary<string, object> Motivo(string m)
        {
            return new Dictionary<string, object> { { "ok", false }, { "motivo", m } };
        }

        // Abre la página de permisos; alTerminar recibe el código o el motivo del fallo.
        public void Empieza(string cliente, string idioma, Action<string> abre, Action<Dictionary<string, object>> alTerminar)
        {
            // Ends any earlier sign-in first, handing "cancelado" to its callback, so only one
            // listener and one timer are alive at a time.
            Cancela();
            var verificador = Azar(32);
            var estado = Azar(16);
            string reto;
            // The S256 challenge is the base64url SHA-256 of the verifier's ASCII text; the
            // verifier itself is sent only to alTerminar.
            using (var sha = SHA256.Create()) reto = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verificador)));
            TcpListener l;
            // Port 0 lets the system pick a free port. On failure the callback is called directly,
            // because nothing has been stored for Termina yet.
            try { l = new TcpListener(IPAddress.Loopback, 0); l.Start(); }
            catch (SocketException) { alTerminar(Motivo("error")); return; }
            lock (candado)
            {
                escucha = l;
                fin = alTerminar;
                // One-shot timer after 180000 ms. Passing l means that, once a newer sign-in has
                // replaced this one, it can no longer end it.
                plazo = new Timer(_ => Termina(l, Motivo("tiempo")), null, 180000, Timeout.Infinite);
            }
            var vuelta = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            new Thread(() => Atiende(l, estado, verificador, vuelta, idioma)) { IsBackground = true }.Start();
            var p = new[] { "client_id", cliente, "redirect_uri", vuelta, "response_type", "code",
                "scope", "openid email profile", "code_challenge", reto, "code_challenge_method", "S256",
                "state", estado, "hl", idioma, "prompt", "select_account" };
            var pregunta = new StringBuilder(AjustesCuentas.Google);
            // Even entries of p are names and odd entries are values. The first pair gets '?', the
            // rest '&', and each value is percent-escaped.
            for (var i = 0; i < p.Length; i += 2) pregunta.Append(i == 0 ? "?" : "&").Append(p[i]).Append('=').Append(Uri.EscapeDataString(p[i + 1]));
            try { abre(pregunta.ToString()); }
            catch (Exception) { Termina(l, Motivo("error")); }
        }

        // Atiende las conexiones al puerto local, una petición por conexión, hasta
        // que llega la vuelta de la página de permisos.
        void Atiende(TcpListener l, string estado, string verificador, string vuelta, string idioma)
        {
            while (true)
            {
                TcpClient cliente;
                // Accept throws once Termina stops the listener, and this is how the thread exits.
                try { cliente = l.AcceptTcpClient(); }
                catch (Exception) { return; }
                // Las peticiones sin el estado correcto reciben un 404 y se sigue esperando.
                try
                {
                    using (cliente)
                    {
                        cliente.ReceiveTimeout = 5000;
                        var flujo = cliente.GetStream();
                        var buf = new byte[16384];
                        // A single Read is done. A client that sends nothing for 5 seconds raises
                        // an IOException, and the loop moves on.
                        int n = flujo.Read(buf, 0, buf.Length);
                        // Keeps the request line up to the first carriage return. For "GET
                        // /?state=x&code=y HTTP/1.1", linea[1] is "/?state=x&code=y".
                        var linea = Encoding.ASCII.GetString(buf, 0, n).Split('\r')[0].Split(' ');
                        var parametros = new Dictionary<string, string>();
                        if (linea.Length > 1 && linea[1].IndexOf('?') >= 0)
                            foreach (var par in linea[1].Substring(linea[1].IndexOf('?') + 1).Split('&'))
                            {
                                var kv = par.Split(new[] { '=' }, 2);
                                // Only values have '+' turned into a space; a pair without '=' is
                                // skipped.
                                if (kv.Length == 2) parametros[Uri.UnescapeDataString(kv[0])] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                            }
                        string recibido, codigo, error;
                        parametros.TryGetValue("code", out codigo);
                        parametros.TryGetValue("error", out error);
                        // A missing or wrong state, or neither code nor error, gets a 404 and the
                        // loop keeps waiting, so stray requests cannot end the sign-in.
                        if (!parametros.TryGetValue("state", out recibido) || recibido != estado || (codigo == null && error == null))
                            Escribe(flujo, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", "");
                        else
                        {
                            var nota = idioma == "es" ? "Listo. Vuelve a Ralnera; ya puedes cerrar esta pestaña."
                                                      : "Done. Go back to Ralnera; you can close this tab.";
                            var pagina = "<!doctype html><meta charset=utf-8><title>Ralnera</title><body style='background:#120b0c;color:#fee5a2;font:20px sans-serif;text-align:center;padding-top:20vh'>" + nota + "</body>";
                            // The page is written before Termina, so the browser has its answer
                            // before the listener stops.
                            Escribe(flujo, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + Encoding.UTF8.GetByteCount(pagina) + "\r\nConnection: close\r\n\r\n", pagina);
                            if (codigo != null) Termina(l, new Dictionary<string, object> { { "ok", true }, { "codigo", codigo }, { "verificador", verificador }, { "vuelta", vuelta } });
                            else Termina(l, Motivo(error == "access_denied" ? "cancelado" : "error"));
                            return;
                        }
                    }
                }
                catch (System.IO.IOException) { /* peticiones rotas o abandonadas: se sigue esperando */ }
            }
        }

        static void Escribe(NetworkStream s, string cabecera, string cuerpo)
        {
            var b = Encoding.UTF8.GetBytes(cabecera + cuerpo);
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        void Termina(TcpListener cual, Dictionary<string, object> r)
        {
            Action<Dictionary<string, object>> fin;
            lock (candado)
            {
                // Returns if the result was already delivered, or if the caller belongs to a
                // listener that is no longer current.
                if (this.fin == null || (cual != null && cual != escucha)) return;     // lo que ya estaba acabado no resucita
                fin = this.fin; this.fin = null;
                if (plazo != null) plazo.Dispose();
                try { escucha.Stop(); } catch (Exception) { }
                escucha = null;
            }
            // Runs outside the lock, so a slow callback does not hold up other calls to Termina.
            fin(r);
        }
    }
}
