// STAND-IN (sustituto de prueba) de dos servidores de afuera, en un solo programa de consola:
//
// 1. El buzón por internet de los envíos (cliente: VentaFacil.Data.Buzon). Solo guarda y
//    devuelve los sobres tal como llegan (ya van cifrados y firmados); no los abre ni sabe de
//    claves. Los archivos quedan en <carpeta>/<tienda>/<tipo>/<archivo>.
// 2. El servidor de licencias. Este sustituto NO ACTIVA NINGUNA LICENCIA: rechaza siempre toda
//    activación, sea cual sea la clave, con 403 y el motivo.
//
// Uso:  mono stubs/buzon/bin/Debug/net48/Buzon.exe --puerto 8765 --carpeta /tmp/buzon
// Escucha solo en http://127.0.0.1:<puerto>/ ({base} abajo).
//
// Protocolo:
//   GET  {base}/ping                          → 200 "ok"
//   PUT  {base}/{tienda}/{tipo}/{archivo}     → guarda el cuerpo (reemplaza si ya estaba), 200 "ok"
//   GET  {base}/{tienda}/{tipo}/              → 200, lista JSON (JsonMini) de
//                                               {"archivo": nombre, "bytes": "n", "fecha": "yyyy-MM-dd HH:mm:ss"},
//                                               lo más nuevo primero; [] si no hay nada
//   GET  {base}/{tienda}/{tipo}/{archivo}     → los bytes del archivo, 404 si no está
//   POST {base}/licencia/activar              → SIEMPRE 403 {"activa": false, "motivo": "..."}
//   tipo es envios o acuses; tienda y archivo son nombres simples (sin / ni \ ni ..): si no, 400.
//   Cualquier otra cosa → 404.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using VentaFacil.Core;

namespace VentaFacil.Stubs
{
    static class Servidor
    {
        static string _carpeta;
        static readonly string[] Tipos = { "envios", "acuses" };

        static int Main(string[] args)
        {
            int puerto = 8765;
            _carpeta = "buzon";
            for (int i = 0; i < args.Length; i += 2)
            {
                if (i + 1 < args.Length && args[i] == "--puerto") puerto = int.Parse(args[i + 1], CultureInfo.InvariantCulture);
                else if (i + 1 < args.Length && args[i] == "--carpeta") _carpeta = args[i + 1];
                else { Console.Error.WriteLine("Uso: mono Buzon.exe --puerto 8765 --carpeta /tmp/buzon"); return 2; }
            }
            _carpeta = Path.GetFullPath(_carpeta);
            Directory.CreateDirectory(_carpeta);

            var escucha = new HttpListener();
            escucha.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
            escucha.Start();
            Console.WriteLine("Buzón y licencias de prueba en http://127.0.0.1:" + puerto + "/ (archivos en " + _carpeta + ")");
            while (true)
            {
                HttpListenerContext c = escucha.GetContext();
                try { Atender(c); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex);
                    try { Responder(c, 500, ex.Message); } catch { }
                }
            }
        }

        static void Atender(HttpListenerContext c)
        {
            string metodo = c.Request.HttpMethod;
            // RawUrl tal como llegó: cada parte se decodifica después de separar, así un %2F o un
            // ".." queda dentro de una parte y Nombre lo rechaza.
            string[] p = c.Request.RawUrl.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Uri.UnescapeDataString).ToArray();

            if (metodo == "GET" && p.Length == 1 && p[0] == "ping") { Responder(c, 200, "ok"); return; }

            if (metodo == "POST" && p.Length == 2 && p[0] == "licencia" && p[1] == "activar")
            {
                // El cuerpo ({"codigo", "clave"}) se lee y se descarta: aquí no se activa nada.
                c.Request.InputStream.CopyTo(Stream.Null);
                Responder(c, 403, JsonMini.Escribir(new Dictionary<string, object>
                {
                    { "activa", false },
                    { "motivo", "Este es un servidor de prueba: no activa licencias, así que ninguna clave se acepta aquí." },
                }), "application/json; charset=utf-8");
                return;
            }

            if (p.Length < 2 || p.Length > 3 || !Tipos.Contains(p[1])) { Responder(c, 404, "no existe"); return; }
            if (!p.All(Nombre)) { Responder(c, 400, "nombre no válido"); return; }
            string carpeta = Path.Combine(_carpeta, p[0], p[1]);

            if (metodo == "GET" && p.Length == 2)
            {
                var lista = new List<object>();
                if (Directory.Exists(carpeta))
                    foreach (var f in new DirectoryInfo(carpeta).GetFiles().OrderByDescending(f => f.LastWriteTime).ThenBy(f => f.Name, StringComparer.Ordinal))
                        lista.Add(new Dictionary<string, object>
                        {
                            { "archivo", f.Name },
                            { "bytes", f.Length.ToString(CultureInfo.InvariantCulture) },
                            { "fecha", f.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) },
                        });
                Responder(c, 200, JsonMini.Escribir(lista), "application/json; charset=utf-8");
            }
            else if (metodo == "PUT" && p.Length == 3)
            {
                var cuerpo = new MemoryStream();
                c.Request.InputStream.CopyTo(cuerpo);
                Directory.CreateDirectory(carpeta);
                File.WriteAllBytes(Path.Combine(carpeta, p[2]), cuerpo.ToArray());
                Responder(c, 200, "ok");
            }
            else if (metodo == "GET" && p.Length == 3)
            {
                string ruta = Path.Combine(carpeta, p[2]);
                if (File.Exists(ruta)) Responder(c, 200, File.ReadAllBytes(ruta), "application/octet-stream");
                else Responder(c, 404, "no está");
            }
            else Responder(c, 404, "no existe");
        }

        /// <summary>Un nombre de carpeta o archivo, sin partes de ruta.</summary>
        static bool Nombre(string s)
        {
            return s != "." && s != ".." && s.IndexOf('\\') < 0 && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        static void Responder(HttpListenerContext c, int codigo, string texto, string tipo = "text/plain; charset=utf-8")
        {
            Responder(c, codigo, Encoding.UTF8.GetBytes(texto), tipo);
        }

        static void Responder(HttpListenerContext c, int codigo, byte[] datos, string tipo)
        {
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + c.Request.HttpMethod + " " + c.Request.RawUrl + " → " + codigo);
            c.Response.StatusCode = codigo;
            c.Response.ContentType = tipo;
            c.Response.ContentLength64 = datos.Length;
            c.Response.OutputStream.Write(datos, 0, datos.Length);
            c.Response.Close();
        }
    }
}
