using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// Las pruebas comparten el servidor y el estado estático del lanzador: van una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralnera.Pruebas
{
    [CollectionDefinition("anfitrion")]
    public class ColeccionAnfitrion : ICollectionFixture<Anfitrion> { }

    // El servidor sustituto en un puerto libre de 127.0.0.1; RALNERA_SERVIDOR apunta a él antes de
    // que nadie lea Ajustes.
    public class Anfitrion : IDisposable
    {
        public static readonly int Puerto = Libre();
        public static readonly string Temporal = Path.Combine(Path.GetTempPath(), "ralnera-pruebas-" + Guid.NewGuid().ToString("N"));
        public const string Correo = "ana@ralnera.example", Clave = "secreta";
        Servidor servidor;

        /// <summary>
        /// Runs before any static member or instance is used, so both variables are set before the
        /// fixture exists.
        /// </summary>
        static Anfitrion()
        {
            Environment.SetEnvironmentVariable("RALNERA_SERVIDOR", "http://127.0.0.1:" + Puerto);
            Environment.SetEnvironmentVariable("RALNERA_SESION", Path.Combine(Temporal, "sesion.bin"));
        }

        static int Libre()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once, so only
            // the number is kept for Servidor or Sirve to bind later.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static string Carpeta() { return Path.Combine(Temporal, Guid.NewGuid().ToString("N")); }

        // Publica esos archivos (ruta -> contenido) como esa versión; devuelve su carpeta.
        public string Publica(string version, Dictionary<string, string> archivos)
        {
            Para();
            var carpeta = Carpeta();
            foreach (var a in archivos)
            {
                var f = Path.Combine(carpeta, a.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                File.WriteAllText(f, a.Value);
            }
            servidor = new Servidor(Puerto, carpeta, version, null, new Dictionary<string, string> { { Correo, Clave } });
            servidor.Inicia();
            return carpeta;
        }

        // En el puerto del servidor, otro que contesta siempre lo mismo a cada ruta.
        public HttpListener Sirve(Dictionary<string, string> rutas)
        {
            Para();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + Puerto + "/");
            l.Start();
            l.BeginGetContext(Atiende, Tuple.Create(l, rutas));
            return l;
        }

        static void Atiende(IAsyncResult r)
        {
            var t = (Tuple<HttpListener, Dictionary<string, string>>)r.AsyncState;
            HttpListenerContext c;
            // Asking for the next request right after taking this one keeps the listener serving;
            // once the caller stops it, EndGetContext throws and the chain ends.
            try { c = t.Item1.EndGetContext(r); t.Item1.BeginGetContext(Atiende, t); }
            catch (Exception) { return; }
            string texto;
            // A path not in the dictionary gets 404 and, with texto left null, an empty body.
            c.Response.StatusCode = t.Item2.TryGetValue(c.Request.Url.AbsolutePath, out texto) ? 200 : 404;
            var b = Encoding.UTF8.GetBytes(texto ?? "");
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        void Para()
        {
            // Only the Servidor is stopped here; a listener from Sirve is closed by whoever holds
            // it, as the tests do with using.
            if (servidor != null) servidor.Para();
            servidor = null;
        }

        public void Dispose() { Para(); }
    }
}
