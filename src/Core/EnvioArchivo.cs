using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace VentaFacil.Core
{
    /// <summary>Ese archivo no es de VentaFácil o la clave no coincide: no se guardó nada.</summary>
    public class EnvioInvalidoException : Exception { public EnvioInvalidoException(string mensaje) : base(mensaje) { } }

    /// <summary>
    /// El sobre que viaja entre la oficina y las tiendas (por ejemplo en una memoria USB):
    /// marca, tienda, IV, contenido comprimido y cifrado con AES, sello HMAC y, si se
    /// pide, firma RSA.
    /// </summary>
    public static class EnvioArchivo
    {
        /// <summary>Marca del sobre de envío.</summary>
        public const string Envio = "VFE1";
        public const string Acuse = "VFA1";
        /// <summary>Marca del sobre de enlace; al ser distinta, un sobre de un tipo no
        /// se abre como si fuera del otro.</summary>
        public const string Enlace = "VFL1";
        const int Cabecera = 4 + 32 + 16 + 4;     // marca + tienda + IV + longitud

        /// <summary>Tope al descomprimir: un archivo dañado o inflado a propósito no
        /// llena la memoria.</summary>
        const int MaximoDescomprimido = 64 * 1024 * 1024;

        public static string NuevoId() { return Guid.NewGuid().ToString("N"); }

        /// <summary>Clave nueva, de 32 bytes al azar.</summary>
        public static byte[] NuevaClave()
        {
            byte[] b = new byte[32];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(b);
            return b;
        }

        /// <summary>Par de llaves RSA nuevo, en XML con la parte privada. Con la pública
        /// se comprueban las firmas sin poder firmar.</summary>
        public static string NuevaLlavePrivada()
        {
            using (RSACryptoServiceProvider r = new RSACryptoServiceProvider(2048))
            {
                r.PersistKeyInCsp = false;   // que no se ensucie el almacén de llaves
                return r.ToXmlString(true);
            }
        }

        public static string Publica(string privada)
        {
            using (RSACryptoServiceProvider r = Rsa(privada)) return r.ToXmlString(false);
        }

        static RSACryptoServiceProvider Rsa(string xml)
        {
            RSACryptoServiceProvider r = new RSACryptoServiceProvider();
            r.PersistKeyInCsp = false;
            r.FromXmlString(xml);
            return r;
        }

        static byte[] Derivar(byte[] clave, string para)   // llave de cifrado y llave de sello
        {
            using (HMACSHA256 h = new HMACSHA256(clave)) return h.ComputeHash(Encoding.ASCII.GetBytes(para));
        }

        /// <summary>Llave a partir de una contraseña. PBKDF2 lo hace lento a propósito,
        /// para que no se puedan probar muchas contraseñas por segundo.</summary>
        static byte[] DeContrasena(string contrasena, byte[] sal)
        {
            using (Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(contrasena, sal, 50000))
                return d.GetBytes(32);
        }

        /// <summary>Comprime y cifra el texto, lo sella con HMAC y, con llave privada, lo
        /// firma. Con contraseña, la llave sale de ella y el IV aleatorio sirve de sal.</summary>
        public static byte[] Cerrar(string marca, string tiendaId, string texto, byte[] clave, string privada = null, string contrasena = null)
        {
            byte[] iv = new byte[16];
            using (RNGCryptoServiceProvider r = new RNGCryptoServiceProvider()) r.GetBytes(iv);
            if (contrasena != null) clave = DeContrasena(contrasena, iv);

            byte[] cifrado;
            using (Aes a = Aes.Create())
            {
                a.KeySize = 256;
                a.Key = Derivar(clave, "cifrar");
                a.IV = iv;
                a.Mode = CipherMode.CBC;
                a.Padding = PaddingMode.PKCS7;
                byte[] comprimido;
                using (MemoryStream ms = new MemoryStream())
                {
                    using (GZipStream gz = new GZipStream(ms, CompressionMode.Compress, true))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(texto);
                        gz.Write(bytes, 0, bytes.Length);
                    }
                    comprimido = ms.ToArray();
                }
                using (ICryptoTransform t = a.CreateEncryptor()) cifrado = t.TransformFinalBlock(comprimido, 0, comprimido.Length);
            }

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(Encoding.ASCII.GetBytes(marca));
                bw.Write(Encoding.ASCII.GetBytes(tiendaId));
                bw.Write(iv);
                bw.Write(cifrado.Length);
                bw.Write(cifrado);
                bw.Flush();
                using (HMACSHA256 h = new HMACSHA256(Derivar(clave, "sello"))) bw.Write(h.ComputeHash(ms.ToArray()));
                bw.Flush();
                if (privada != null)
                {
                    // Dos pasos (resumen SHA-256 + firma), igual que en FirmaValida.
                    using (RSACryptoServiceProvider r = Rsa(privada))
                    {
                        byte[] firma = r.SignHash(Resumen(ms.ToArray()), CryptoConfig.MapNameToOID("SHA256"));
                        bw.Write(firma.Length);
                        bw.Write(firma);
                    }
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>SHA-256 de los bytes.</summary>
        static byte[] Resumen(byte[] b)
        {
            using (SHA256 s = SHA256.Create()) return s.ComputeHash(b);
        }

        /// <summary>La tienda a la que dice ir un sobre, o null si no lleva la marca
        /// esperada en sus primeros cuatro bytes o está incompleto.</summary>
        public static string TiendaDe(byte[] a, string marca)
        {
            if (a == null || a.Length < Cabecera + 32 || Encoding.ASCII.GetString(a, 0, 4) != marca) return null;
            return Encoding.ASCII.GetString(a, 4, 32);
        }

        public static string Abrir(byte[] a, string marca, byte[] clave, string publica = null, string contrasena = null)
        {
            if (TiendaDe(a, marca) == null) throw new EnvioInvalidoException("El archivo no es de VentaFácil o está incompleto.");
            int n = BitConverter.ToInt32(a, 52);
            if (n <= 0 || n > a.Length - Cabecera - 32) throw new EnvioInvalidoException("El archivo está incompleto. Vuelva a copiarlo a la USB.");
            byte[] iv = Parte(a, 36, 16);
            if (contrasena != null) clave = DeContrasena(contrasena, iv);

            int fin = Cabecera + n;
            byte[] esperado;
            using (HMACSHA256 h = new HMACSHA256(Derivar(clave, "sello"))) esperado = h.ComputeHash(a, 0, fin);
            if (!Iguales(esperado, Parte(a, fin, 32)))
                throw new EnvioInvalidoException(contrasena != null ? "La contraseña no es correcta o el archivo está dañado." : "El archivo fue modificado o está dañado. No se usó.");
            // Fuera de los envíos, que pueden llevar firma, nada puede venir después del sello.
            if (marca != Envio && a.Length != fin + 32) throw new EnvioInvalidoException("El archivo tiene datos de más. No se usó.");
            if (publica != null && !FirmaValida(a, publica))
                throw new EnvioInvalidoException("El archivo no viene firmado por la oficina de esta tienda. No se usó.");

            try
            {
                using (Aes x = Aes.Create())
                {
                    x.KeySize = 256;
                    x.Key = Derivar(clave, "cifrar");
                    x.IV = iv;
                    x.Mode = CipherMode.CBC;
                    x.Padding = PaddingMode.PKCS7;
                    byte[] comprimido;
                    using (ICryptoTransform t = x.CreateDecryptor()) comprimido = t.TransformFinalBlock(a, Cabecera, n);
                    // Se descomprime todo, con tope, antes de devolver nada.
                    using (GZipStream gz = new GZipStream(new MemoryStream(comprimido), CompressionMode.Decompress))
                    using (MemoryStream salida = new MemoryStream())
                    {
                        byte[] buf = new byte[8192];
                        int leido;
                        while ((leido = gz.Read(buf, 0, buf.Length)) > 0)
                        {
                            salida.Write(buf, 0, leido);
                            if (salida.Length > MaximoDescomprimido) throw new EnvioInvalidoException("El archivo es demasiado grande.");
                        }
                        return Encoding.UTF8.GetString(salida.ToArray());
                    }
                }
            }
            catch (EnvioInvalidoException) { throw; }
            catch (Exception) { throw new EnvioInvalidoException("No se pudo leer el contenido del archivo."); }
        }

        /// <summary>¿El sobre viene firmado por quien dice ser? Con la llave pública y sin secreto.</summary>
        public static bool FirmaValida(byte[] a, string publica)
        {
            try
            {
                int n = BitConverter.ToInt32(a, 52);
                long inicio = Cabecera + n + 32;
                if (n <= 0 || a.Length < inicio + 4) return false;    // un sobre sin firma no prueba nada
                int largo = BitConverter.ToInt32(a, (int)inicio);
                if (largo <= 0 || largo != a.Length - inicio - 4) return false;  // y rellenos después de la firma, tampoco
                // Mismos dos pasos que Cerrar(): resumen SHA-256 del sobre y firma RSA.
                using (RSACryptoServiceProvider r = Rsa(publica))
                    return r.VerifyHash(Resumen(Parte(a, 0, (int)inicio)), CryptoConfig.MapNameToOID("SHA256"), Parte(a, (int)inicio + 4, largo));
            }
            catch (Exception) { return false; }
        }

        static byte[] Parte(byte[] a, int desde, int n)
        {
            byte[] r = new byte[n];
            Buffer.BlockCopy(a, desde, r, 0, n);
            return r;
        }

        static bool Iguales(byte[] a, byte[] b)
        {
            int d = a.Length ^ b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++) d |= a[i] ^ b[i];
            return d == 0;
        }

        /// <summary>Guarda el sobre solo si al releerlo queda idéntico: una memoria USB
        /// puede aceptar la copia e igual perderla.</summary>
        public static void Guardar(string ruta, byte[] datos)
        {
            string temp = ruta + ".tmp";
            // La memoria que falla puede completar la escritura y después
            // devolver una copia distinta.
            using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write))
            {
                fs.Write(datos, 0, datos.Length);
                fs.Flush(true);
            }
            if (!Iguales(File.ReadAllBytes(temp), datos))
            {
                File.Delete(temp);
                throw new IOException("Lo escrito en la USB no coincide. Pruebe con otra memoria.");
            }
            if (File.Exists(ruta)) File.Delete(ruta);
            File.Move(temp, ruta);
        }

        /// <summary>Lee un sobre checando primero el tamaño: un archivo de más de 32 MB
        /// se rechaza antes de cargarlo.</summary>
        public static byte[] Cargar(string ruta)
        {
            FileInfo fi = new FileInfo(ruta);
            if (fi.Length > 32 * 1024 * 1024) throw new EnvioInvalidoException("El archivo es demasiado grande para ser un envío.");
            return File.ReadAllBytes(ruta);
        }
    }
}
