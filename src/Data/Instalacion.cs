using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic;
using Microsoft.Win32;

namespace VentaFacil.Data
{
    /// <summary>
    /// Lo que el programa necesita fuera de su carpeta: los tipos de archivo .vfenvio y .vfacuse
    /// y los accesos del escritorio. Lo usa 'Reparar VentaFácil', que no carga la configuración
    /// ni toca la base.
    /// </summary>
    public static class Instalacion
    {
        /// <summary>El exe del programa (esta misma asamblea).</summary>
        static string Exe { get { return typeof(Instalacion).Assembly.Location; } }

        /// <summary>
        /// Vuelve a registrar los tipos de archivo y revisa que estén los archivos del programa.
        /// Devuelve una línea "[OK] …" o "[AVISO] …"; si el registro falla, lanza.
        /// </summary>
        public static string Reinstalar()
        {
            string exe = Exe;
            // HKCU y no HKLM: sirve sin permisos de administrador. AbrirArchivo toma la ruta de
            // la línea de comandos ("%1").
            foreach (var t in new[] { new[] { ".vfenvio", "VentaFacil.Envio", "Envío de VentaFácil" },
                                      new[] { ".vfacuse", "VentaFacil.Acuse", "Acuse de VentaFácil" } })
            {
                using (var ext = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + t[0]))
                    ext.SetValue("", t[1]);
                using (var tipo = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + t[1]))
                using (var cmd = tipo.CreateSubKey(@"shell\open\command"))
                {
                    tipo.SetValue("", t[2]);
                    cmd.SetValue("", "\"" + exe + "\" \"%1\"");
                }
            }

            // El motor nativo va junto al exe, o bajo runtimes\<plataforma>\native cuando se
            // instaló sin plataforma fija.
            string carpeta = Path.GetDirectoryName(exe);
            string nativa = Environment.OSVersion.Platform == PlatformID.Win32NT ? "e_sqlite3.dll" : "libe_sqlite3.so";
            string runtimes = Path.Combine(carpeta, "runtimes");
            var faltan = new List<string>();
            if (!File.Exists(exe)) faltan.Add(Path.GetFileName(exe));
            if (!File.Exists(Path.Combine(carpeta, "System.Data.SQLite.dll"))) faltan.Add("System.Data.SQLite.dll");
            if (!File.Exists(Path.Combine(carpeta, nativa)) &&
                !(Directory.Exists(runtimes) && Directory.GetFiles(runtimes, nativa, SearchOption.AllDirectories).Length > 0))
                faltan.Add(nativa);

            return faltan.Count == 0
                ? "[OK] Archivos completos. Los archivos .vfenvio y .vfacuse abren con VentaFácil."
                : "[AVISO] Faltan " + string.Join(", ", faltan) + " en " + carpeta + ". Vuelva a instalar VentaFácil.";
        }

        /// <summary>
        /// Crea o actualiza en el escritorio "VentaFácil" y "Reparar VentaFácil" (el exe con
        /// /reparar) con el WScript.Shell de Windows, pedido sin referencia fija.
        /// </summary>
        public static void CrearAccesos()
        {
            string exe = Exe;
            string escritorio = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            object shell = Interaction.CreateObject("WScript.Shell");
            Acceso(shell, Path.Combine(escritorio, "VentaFácil.lnk"), exe, "", "Punto de venta VentaFácil");
            Acceso(shell, Path.Combine(escritorio, "Reparar VentaFácil.lnk"), exe, "/reparar",
                "Revisa y repara VentaFácil");
        }

        static void Acceso(object shell, string ruta, string exe, string argumentos, string descripcion)
        {
            // CreateShortcut abre el acceso que ya exista en esa ruta; Save lo reescribe.
            object a = Interaction.CallByName(shell, "CreateShortcut", CallType.Method, ruta);
            Interaction.CallByName(a, "TargetPath", CallType.Let, exe);
            Interaction.CallByName(a, "Arguments", CallType.Let, argumentos);
            Interaction.CallByName(a, "WorkingDirectory", CallType.Let, Path.GetDirectoryName(exe));
            Interaction.CallByName(a, "Description", CallType.Let, descripcion);
            Interaction.CallByName(a, "IconLocation", CallType.Let, exe + ",0");
            Interaction.CallByName(a, "Save", CallType.Method);
        }
    }
}
