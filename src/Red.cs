using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace Ralnera
{
    // Conexiones al servidor.
    public static class Red
    {
        static Red()
        {
            // Skips the extra round trip where the client waits for a 100 Continue reply before
            // sending a body.
            ServicePointManager.Expect100Continue = false;
            // Suficientes para las descargas en paralelo: de serie topan en 2 por servidor.
            ServicePointManager.DefaultConnectionLimit = 16;
            // OR adds TLS 1.2 while keeping any protocols already enabled, instead of replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        // Acepta el certificado solo si su huella coincide con la fijada. Sustituye a la
        // cadena de confianza, que con un certificado autofirmado no se puede usar.
        private static readonly RemoteCertificateValidationCallback Fijado = delegate(
            object s, X509Certificate cert, X509Chain cadena, SslPolicyErrors errores)
        {
            // With no certificate there is nothing to compare, so the connection is refused.
            if (cert == null) return false;
            // Hashes the raw DER certificate bytes; SHA-256 gives 32 bytes, so 64 hex characters
            // to compare with the constant.
            using (SHA256 sha = SHA256.Create())
                return Hexa(sha.ComputeHash(cert.GetRawCertData())) == Ajustes.HuellaCertificado;
        };

        public static string Hexa(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // "x2" gives two lowercase digits per byte, e.g. 0x0F becomes "0f"; the lowercase
            // fingerprint comparison relies on this.
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        public static HttpWebRequest Pide(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            // Set on each request, so the fingerprint check never changes validation for other
            // requests in the process.
            r.ServerCertificateValidationCallback = Fijado;
            r.Timeout = 20000;             // a tiempo de iniciar la petición
            r.ReadWriteTimeout = 30000;    // y entre datos: no espera un servidor mudo
            r.Proxy = null;                // habla directo, sin proxy
            r.UserAgent = "Ralnera";
            return r;
        }

        // Lo que devuelve el servidor, como texto. Usado para el manifiesto.
        public static string Texto(string url)
        {
            // Only network and I/O errors become Fallo "red"; any other exception propagates
            // unchanged.
            try
            {
                using (WebResponse r = Pide(url).GetResponse())
                using (StreamReader lector = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    return lector.ReadToEnd();
            }
            catch (WebException e) { throw new Fallo("red", e.Message); }
            catch (IOException e) { throw new Fallo("red", e.Message); }
        }

        public static T Json<T>(string texto)
        {
            // El manifiesto de los datos pesa más que el límite de serie por defecto (2 MB).
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<T>(texto);
        }
    }
}
