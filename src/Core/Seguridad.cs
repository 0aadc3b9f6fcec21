/*
 * Hashes passwords with a fixed prefix, holds the app settings, keeps the current user and shift,
 * and writes amounts in Spanish words for the ticket. Config is read from and written to
 * ConfigRepo as string pairs keyed by field name, and the last loaded or saved instance becomes
 * Config.Actual. Sesion.Caja reads that instance, so Config.Cargar must run before it is used.
 */
using System;
using System.Data.SQLite;
using System.Text;
using System.Security.Cryptography;

namespace VentaFacil.Core
{
    public static class Seguridad
    {
        const string Sal = "VentaFacil#2026";

        /// <summary>
        /// Prepends the constant prefix to the password, takes SHA-256 of the UTF-8 bytes, and
        /// returns 64 lowercase hex characters. The same input always gives the same text, so a
        /// stored value can be compared against Hash of what the user types.
        /// </summary>
        public static string Hash(string clave)
        {
            using (SHA256 s = SHA256.Create())
            {
                byte[] b = s.ComputeHash(Encoding.UTF8.GetBytes(Sal + clave));
                StringBuilder sb = new StringBuilder();
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }
    }

    /// <summary>
    /// Every public instance field is a stored setting: Cargar and Guardar find fields through
    /// reflection, so a new field is persisted under its own name with no other change. Renaming a
    /// field stops its saved value from being read.
    /// </summary>
    public class Config
    {
        public string NegocioNombre = "MI NEGOCIO";
        public string NegocioDireccion = "";
        public string NegocioTelefono = "";
        public string NegocioRfc = "";
        public string TicketEncabezado = "";
        public string TicketPie = "¡GRACIAS POR SU COMPRA!";
        public int Caja = 1;                 // número de esta computadora

        // ── Respaldo ──
        public string CarpetaRespaldo = "";
        public bool CarpetaRespaldoRevisada; // ya se le preguntó al usuario por la carpeta
        public bool ImpresoraRevisada;       // ya se le mostró la guía de la impresora

        public static Config Actual { get; private set; }

        /// <summary>
        /// Starts from a new Config so its field initializers act as defaults. Keys with no
        /// matching field are ignored.
        /// </summary>
        public static void Cargar()
        {
            Config c = new Config();
            System.Collections.Generic.Dictionary<string, string> todo = Data.ConfigRepo.Todo();
            foreach (System.Reflection.FieldInfo f in typeof(Config).GetFields())
            {
                string v;
                // A value that fails to parse, or a field of a type other than string, int, float
                // or bool, keeps its default because the catch swallows the error.
                if (!f.IsStatic && todo.TryGetValue(f.Name, out v))
                {
                    try
                    {
                        // For bool fields, "1" or "true" in any case gives true and any other text
                        // gives false.
                        if (f.FieldType == typeof(string)) f.SetValue(c, v);
                        else if (f.FieldType == typeof(int)) f.SetValue(c, int.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
                        else if (f.FieldType == typeof(float)) f.SetValue(c, float.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
                        else if (f.FieldType == typeof(bool)) f.SetValue(c, v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }
                }
            }
            // Actual is replaced only after every field is set, so readers never see a half-loaded
            // object.
            Actual = c;
        }

        public void Guardar()
        {
            System.Collections.Generic.Dictionary<string, string> todo = new System.Collections.Generic.Dictionary<string, string>();
            foreach (System.Reflection.FieldInfo f in typeof(Config).GetFields())
            {
                if (f.IsStatic) continue;
                object valor = f.GetValue(this);
                string texto;
                // Uses the same formats that Cargar parses: "1"/"0" for bools and the invariant
                // culture for numbers. A float such as 8.5 is stored as "8.5" whatever the
                // machine's culture is.
                if (valor is bool) texto = ((bool)valor) ? "1" : "0";
                else if (valor is float) texto = ((float)valor).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else if (valor is int) texto = ((int)valor).ToString(System.Globalization.CultureInfo.InvariantCulture);
                else texto = Convert.ToString(valor);
                todo[f.Name] = texto;
            }
            Data.ConfigRepo.Guardar(todo);
            // After a save, the saved instance becomes the one the rest of the program reads.
            Actual = this;
        }

        // ── Impresora ──
        public string Impresora = "";
        public string ModoImpresion = "WINDOWS";
        public int AnchoTicket = 80;
        public int Columnas = 42;
        public string Fuente = "Consolas";
        public float TamanoFuente = 8f;
        public bool ImprimirAutomatico = true;
        public bool Cortar = true;
        public int LineasAvance = 4;
        public int Copias = 1;
        public bool ImporteConLetra = true;
        public bool PreguntarImprimir = false;

        // ── Cajón y báscula ──
        public bool AbrirCajon = true;
        public string CajonModo = "IMPRESORA";
        public string CajonPuerto = "COM1";
        public int CajonPin = 0;
        public string BasculaPuerto = "COM1";
        public int BasculaBaudios = 9600;
        public string BasculaComando = "P";
        public bool BasculaActiva = false;

        // ── Arranque ──
        public bool PedirFondoAlAbrir = true;

        // ── Caja y corte ──
        public bool DeclararEfectivoEnCorte = true;

        // ── Venta ──
        public bool AvisarNoEncontrado = true;
        public bool CajeroPuedeCancelar = false;
        public bool PermitirVentaSinExistencia = true;

        // ── Apariencia ──
        public bool Animaciones = true;
        public string Banner = "";
        public string VersionVista = "";

        // ── Envíos internos entre tiendas ──
        public bool EnviosInternet = true;
        public bool EnviosPedirClave = false;

        /// <summary>
        /// Every field is a value type or a string, so changing the copy does not change the
        /// original.
        /// </summary>
        public Config Copia() { return (Config)MemberwiseClone(); }
    }

    public static class Sesion
    {
        public static Data.Usuario Usuario;
        public static Data.Turno Turno;
        /// <summary>
        /// Throws if Config.Cargar has not run yet, because Actual is still null.
        /// </summary>
        public static int Caja { get { return Config.Actual.Caja; } }
    }

    /// <summary>Convierte un importe en letras, como se usa en el ticket.</summary>
    public static class NumeroALetras
    {
        static readonly string[] Unidades = { "", "UN", "DOS", "TRES", "CUATRO", "CINCO", "SEIS", "SIETE", "OCHO",
  "NUEVE", "DIEZ", "ONCE", "DOCE", "TRECE", "CATORCE", "QUINCE", "DIECISEIS",
  "DIECISIETE", "DIECIOCHO", "DIECINUEVE", "VEINTE", "VEINTIUN", "VEINTIDOS",
  "VEINTITRES", "VEINTICUATRO", "VEINTICINCO", "VEINTISEIS", "VEINTISIETE",
  "VEINTIOCHO", "VEINTINUEVE" };
        static readonly string[] Decenas = { "", "", "", "TREINTA", "CUARENTA", "CINCUENTA", "SESENTA", "SETENTA", "OCHENTA", "NOVENTA" };
        static readonly string[] Centenas = { "", "CIENTO", "DOSCIENTOS", "TRESCIENTOS", "CUATROCIENTOS", "QUINIENTOS", "SEISCIENTOS", "SETECIENTOS", "OCHOCIENTOS", "NOVECIENTOS" };

        /// <summary>
        /// Uses the absolute value, so the sign is dropped. For 1234.50 the result is pesos 1234
        /// and centavos 50, giving "MIL DOSCIENTOS TREINTA Y CUATRO PESOS 50/100 M.N.".
        /// </summary>
        public static string Pesos(decimal importe)
        {
            importe = Fmt.R2(Math.Abs(importe));
            long pesos = (long)Math.Floor(importe);
            int centavos = (int)Math.Round((importe - pesos) * 100);
            string letras = (pesos == 0) ? "CERO" : Convertir(pesos);
            // Millones cerrados: «UN MILLON DE PESOS», «DOS MILLONES DE PESOS».
            if (pesos >= 1000000L && pesos % 1000000L == 0) letras += " DE";
            // "PESO" is singular only when pesos is exactly 1, as in "UN PESO 00/100 M.N.".
            return letras + (pesos == 1 ? " PESO " : " PESOS ") + centavos.ToString("00") + "/100 M.N.";
        }

        /// <summary>
        /// Returns an empty string for 0, so the parts that call it recursively add nothing for a
        /// zero remainder.
        /// </summary>
        static string Convertir(long n)
        {
            if (n == 0) return "";
            // Numbers below 30 each have their own word in Unidades, so no "Y" joining is needed
            // up to VEINTINUEVE.
            if (n < 30) return Unidades[n];
            if (n < 100) return Decenas[n / 10] + (n % 10 > 0 ? " Y " + Unidades[n % 10] : "");
            if (n == 100) return "CIEN";
            // CIEN applies only to exactly 100. Numbers from 101 to 199 use CIENTO plus the
            // remainder, as in 150 → "CIENTO CINCUENTA".
            if (n < 1000) return Centenas[n / 100] + (n % 100 > 0 ? " " + Convertir(n % 100) : "");
            if (n < 1000000)
            {
                long miles = n / 1000, resto = n % 1000;
                return (miles == 1 ? "MIL" : Convertir(miles) + " MIL") + (resto > 0 ? " " + Convertir(resto) : "");
            }
            // Numbers up to 999,999,999,999 are handled, with the count of millions converted by
            // the same method, as in 2,500,000 → "DOS MILLONES QUINIENTOS MIL".
            if (n < 1000000000000L)
            {
                long millones = n / 1000000, resto = n % 1000000;
                return (millones == 1 ? "UN MILLON" : Convertir(millones) + " MILLONES") + (resto > 0 ? " " + Convertir(resto) : "");
            }
            // Larger numbers come back as plain digits.
            return n.ToString();
        }
    }
}
