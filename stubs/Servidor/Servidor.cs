// Stand-in for the game's server, on 127.0.0.1 over plain http (the real one's pinned certificate
// key isn't ours). It publishes a folder as one version of the game under /descargas, runs the
// account service under /cuentas against the accounts it is given, and, as the account service
// does while it is local, serves a small Google sign-in page at /google/auth.
//
//   mono Servidor.exe --puerto N --carpeta DIR --version V [--novedades FILE]
//                     [--cuenta correo:clave]... [--cliente ID] [--kbps N]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

public class Servidor
{
    readonly HttpListener escucha = new HttpListener();
    readonly string origen, version, novedades, cliente, publicado;
    readonly Dictionary<string, string> cuentas;
    readonly int kbps;
    // Run on its own, it logs each request.
    static bool anota;
    readonly List<Dictionary<string, object>> archivos = new List<Dictionary<string, object>>();
    readonly Dictionary<string, string> porHuella = new Dictionary<string, string>();
    // Sessions (token -> account) and the codes the sign-in page issued; they live while it runs.
    readonly Dictionary<string, string> sesiones = new Dictionary<string, string>();
    readonly Dictionary<string, string[]> codigos = new Dictionary<string, string[]>();

    public Servidor(int puerto, string carpeta, string version, string novedades,
        Dictionary<string, string> cuentas, string cliente = "ralnera", int kbps = 0)
    {
        origen = "http://127.0.0.1:" + puerto;
        this.version = version; this.novedades = novedades; this.cuentas = cuentas;
        this.cliente = cliente; this.kbps = kbps;
        publicado = DateTime.UtcNow.ToString("o");
        // The manifest is the folder as it is now: every file, its SHA-256 and its size.
        var raiz = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var f in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
        {
            string huella;
            using (var s = File.OpenRead(f)) using (var h = SHA256.Create())
                huella = string.Concat(h.ComputeHash(s).Select(b => b.ToString("x2")));
            porHuella[huella] = f;
            archivos.Add(new Dictionary<string, object> {
                { "ruta", f.Substring(raiz.Length).Replace(Path.DirectorySeparatorChar, '/') },
                { "sha256", huella }, { "tamano", new FileInfo(f).Length } });
        }
        escucha.Prefixes.Add(origen + "/");
    }

    public void Inicia()
    {
        escucha.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = escucha.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Atiende(c));
            }
        }) { IsBackground = true }.Start();
    }

    public void Para() { escucha.Close(); }

    static int Main(string[] args)
    {
        int puerto = 0, kbps = 0;
        string carpeta = null, version = null, novedades = null, cliente = "ralnera";
        var cuentas = new Dictionary<string, string>();
        for (var i = 0; i + 1 < args.Length; i += 2)
            switch (args[i])
            {
                case "--puerto": puerto = int.Parse(args[i + 1]); break;
                case "--carpeta": carpeta = args[i + 1]; break;
                case "--version": version = args[i + 1]; break;
                case "--novedades": novedades = args[i + 1]; break;
                case "--cliente": cliente = args[i + 1]; break;
                case "--kbps": kbps = int.Parse(args[i + 1]); break;
                case "--cuenta":
                    var cv = args[i + 1].Split(new[] { ':' }, 2);
                    cuentas[cv[0]] = cv.Length > 1 ? cv[1] : "";
                    break;
            }
        if (puerto == 0 || carpeta == null || version == null)
        {
            Console.Error.WriteLine("usage: Servidor.exe --puerto N --carpeta DIR --version V [--novedades FILE] [--cuenta correo:clave]... [--cliente ID] [--kbps N]");
            return 2;
        }
        anota = true;
        var s = new Servidor(puerto, carpeta, version, novedades, cuentas, cliente, kbps);
        s.Inicia();
        Console.WriteLine("Serving version " + version + " (" + s.archivos.Count + " files) at " + s.origen);
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    void Atiende(HttpListenerContext c)
    {
        var ruta = c.Request.Url.AbsolutePath;
        try
        {
            if (ruta.StartsWith("/descargas/")) Descargas(c, ruta.Substring("/descargas".Length));
            else if (ruta.StartsWith("/cuentas/api/")) Cuenta(c, ruta.Substring("/cuentas".Length));
            else if (ruta == "/google/auth") Google(c);
            else Responde(c, 404, "text/plain", "");
        }
        catch (Exception e) { try { Responde(c, 500, "text/plain", e.Message); } catch (Exception) { } }
        if (anota) Console.WriteLine(c.Request.HttpMethod + " " + ruta + " " + c.Response.StatusCode);
    }

    static void Responde(HttpListenerContext c, int estado, string tipo, string texto)
    {
        var b = Encoding.UTF8.GetBytes(texto);
        c.Response.StatusCode = estado;
        c.Response.ContentType = tipo;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.Close();
    }

    static void Json(HttpListenerContext c, int estado, object o)
    {
        Responde(c, estado, "application/json", new JavaScriptSerializer().Serialize(o));
    }

    // ------------------------------------------------------------------ descargas

    void Descargas(HttpListenerContext c, string ruta)
    {
        string f;
        if (ruta == "/version.json")
            Json(c, 200, new Dictionary<string, object> { { "plataformas", new Dictionary<string, object> {
                { "StandaloneWindows64", new Dictionary<string, object> {
                    { "version", version }, { "manifiesto", origen + "/descargas/manifiesto.json" }, { "publicado", publicado } } } } } });
        else if (ruta == "/manifiesto.json")
            Json(c, 200, new Dictionary<string, object> { { "version", version }, { "archivos", archivos } });
        else if (ruta == "/novedades.json" && novedades != null)
            Responde(c, 200, "application/json", File.ReadAllText(novedades));
        else if (ruta.StartsWith("/archivos/") && porHuella.TryGetValue(ruta.Substring("/archivos/".Length), out f))
        {
            c.Response.ContentType = "application/octet-stream";
            c.Response.ContentLength64 = new FileInfo(f).Length;
            var cacho = new byte[64 * 1024];
            using (var s = File.OpenRead(f))
                for (int n; (n = s.Read(cacho, 0, cacho.Length)) > 0; )
                {
                    c.Response.OutputStream.Write(cacho, 0, n);
                    // With --kbps, no faster than that many kilobytes a second.
                    if (kbps > 0) Thread.Sleep(n * 1000 / (kbps * 1024));
                }
            c.Response.Close();
        }
        else Responde(c, 404, "text/plain", "");
    }

    // ------------------------------------------------------------------ cuentas

    static byte[] Azar(int n)
    {
        var b = new byte[n];
        using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return b;
    }

    static string Base64Url(byte[] b)
    {
        return Convert.ToBase64String(b).Replace('+', '-').Replace('/', '_').Replace("=", "");
    }

    static string Galleta(HttpListenerContext c, string nombre)
    {
        var g = c.Request.Cookies[nombre];
        return g != null && g.Value.Length > 0 ? g.Value : null;
    }

    // A new session for the account, in its cookie.
    void Entra(HttpListenerContext c, string cuenta)
    {
        var token = Base64Url(Azar(32));
        lock (sesiones) sesiones[token] = cuenta;
        c.Response.AppendHeader("Set-Cookie", "sesion=" + token + "; Path=/cuentas; HttpOnly");
        Json(c, 200, new Dictionary<string, object> { { "ok", true }, { "cuenta", cuenta } });
    }

    void Cuenta(HttpListenerContext c, string ruta)
    {
        string cuenta = null, token = Galleta(c, "sesion");
        if (token != null) lock (sesiones) sesiones.TryGetValue(token, out cuenta);
        var no = new Dictionary<string, object> { { "ok", false } };
        if (c.Request.HttpMethod == "GET" && ruta == "/api/sesion")
        {
            if (Galleta(c, "csrf") == null)
                c.Response.AppendHeader("Set-Cookie", "csrf=" + Base64Url(Azar(24)) + "; Path=/cuentas");
            Json(c, 200, new Dictionary<string, object> { { "ok", true }, { "cuenta", cuenta }, { "google", cliente } });
            return;
        }
        if (c.Request.HttpMethod != "POST") { Json(c, 404, no); return; }
        // Every POST comes from the service's own origin and repeats the csrf cookie.
        var csrf = Galleta(c, "csrf");
        if (c.Request.Headers["Origin"] != origen || csrf == null || c.Request.Headers["x-csrf"] != csrf) { Json(c, 403, no); return; }
        Dictionary<string, object> d;
        using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? new Dictionary<string, object>(); }
            catch (ArgumentException) { Json(c, 400, no); return; }
        Func<string, string> campo = k => { object v; return d.TryGetValue(k, out v) ? v as string : null; };
        switch (ruta)
        {
            case "/api/entrar":
                string clave;
                var correo = campo("correo");
                if (correo != null && cuentas.TryGetValue(correo, out clave) && clave == campo("clave")) Entra(c, correo);
                else Json(c, 401, no);
                break;
            case "/api/google":
                string[] dado = null;
                var codigo = campo("codigo") ?? "";
                lock (codigos) if (codigos.TryGetValue(codigo, out dado)) codigos.Remove(codigo);
                var verificador = campo("verificador");
                string reto = null;
                if (verificador != null) using (var sha = SHA256.Create()) reto = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verificador)));
                // The code is good once, for the redirect address it was issued to, with the verifier
                // whose challenge came with it.
                if (dado != null && dado[0] == campo("vuelta") && dado[1] == reto) Entra(c, dado[2]);
                else Json(c, 400, no);
                break;
            case "/api/lanzador/permiso":
                if (cuenta == null) Json(c, 401, no);
                else Json(c, 200, new Dictionary<string, object> { { "ok", true }, { "permiso", Convert.ToBase64String(Azar(32)) }, { "cuenta", cuenta } });
                break;
            default:
                Json(c, 404, no);
                break;
        }
    }

    // ------------------------------------------------------------------ google

    void Google(HttpListenerContext c)
    {
        var q = c.Request.HttpMethod == "POST"
            ? HttpUtility.ParseQueryString(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd())
            : c.Request.QueryString;
        var vuelta = q["redirect_uri"];
        Uri v;
        // Unlike Google's own authorization endpoint, this page accepts only the S256 challenge
        // method and a loopback redirect address, asks for no password, and makes whatever name is
        // typed the account the code signs in.
        if (q["client_id"] != cliente || q["response_type"] != "code" || q["code_challenge_method"] != "S256" ||
            string.IsNullOrEmpty(q["code_challenge"]) || !Uri.TryCreate(vuelta, UriKind.Absolute, out v) || !v.IsLoopback)
        {
            Responde(c, 400, "text/plain", "invalid request");
            return;
        }
        if (c.Request.HttpMethod == "GET")
        {
            // The sign-in page: a name, and Allow / Deny; the request's fields go back with the answer.
            var campos = new StringBuilder();
            foreach (var k in new[] { "client_id", "redirect_uri", "response_type", "code_challenge", "code_challenge_method", "state" })
                campos.Append("<input type=hidden name=" + k + " value=\"" + HttpUtility.HtmlAttributeEncode(q[k] ?? "") + "\">");
            Responde(c, 200, "text/html; charset=utf-8", "<!doctype html><meta charset=utf-8><title>Google</title>" +
                "<body style='font:16px sans-serif;max-width:24em;margin:15vh auto'><h1>Sign in with Google</h1>" +
                "<form method=post action=/google/auth>" + campos + "<p><label>Name <input name=nombre required></label>" +
                "<p><button name=decision value=permitir>Allow</button> <button name=decision value=denegar formnovalidate>Deny</button></form>");
            return;
        }
        string destino;
        if (q["decision"] == "permitir" && !string.IsNullOrEmpty(q["nombre"]))
        {
            var codigo = Base64Url(Azar(24));
            lock (codigos) codigos[codigo] = new[] { vuelta, q["code_challenge"], q["nombre"] };
            destino = "code=" + Uri.EscapeDataString(codigo);
        }
        else destino = "error=access_denied";
        c.Response.Redirect(vuelta + "?state=" + Uri.EscapeDataString(q["state"] ?? "") + "&" + destino);
        c.Response.Close();
    }
}
