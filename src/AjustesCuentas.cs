using System;
using System.IO;

namespace Ralnera
{
    // Dirección del servicio de cuentas. Por defecto cuelga de Ajustes.Base; una
    // variable de entorno puede cambiarla, pero sólo se acepta https o
    // http://127.0.0.1.
    public static class AjustesCuentas
    {
        public static readonly Uri Base = Elige();

        static Uri Elige()
        {
            Uri u;
            var v = Environment.GetEnvironmentVariable("RALNERA_CUENTAS");
            if (v != null && Uri.TryCreate(v, UriKind.Absolute, out u) &&
                (u.Scheme == "https" ||
                    u.Scheme == "http" && u.Host == "127.0.0.1")) return u;
            return new Uri(Ajustes.Base + "/cuentas");
        }

        public static bool Local { get { return Base.Host == "127.0.0.1"; } }
        public static string Origen { get { return Base.GetLeftPart(UriPartial.Authority); } }

        // Con el servidor local, la página de permisos de Google la sirve él mismo.
        public static string Google
        {
            get { return Local ? Origen + "/google/auth"
                               : "https://accounts.google.com/o/oauth2/v2/auth"; }
        }

        // Archivo donde se guardan las galletas de la sesión, cifradas con DPAPI
        // para el usuario actual de Windows.
        public static string Archivo
        {
            get { return Environment.GetEnvironmentVariable("RALNERA_SESION")
                ?? Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "Ralnera", "sesion.bin"); }
        }
    }
}
