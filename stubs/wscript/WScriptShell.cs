// STAND-IN (sustituto) del objeto WScript.Shell del shell de Windows, que es COM y Mono no tiene.
// Instalacion.CrearAccesos lo pide con Interaction.CreateObject("WScript.Shell"): bajo Mono,
// Microsoft.VisualBasic no va a COM sino que busca en el programa una clase con ese ProgId, y da
// con ésta. En Windows, CreateObject va a COM y se usa el shell de verdad.
// Solo tiene lo que usa CrearAccesos. Save no escribe un .lnk de Windows sino, en la misma ruta,
// un texto tipo .ini con lo que se le puso al acceso.
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VentaFacil.Stubs
{
    [ProgId("WScript.Shell")]
    public class WScriptShell
    {
        public object CreateShortcut(string ruta) { return new WshShortcut(ruta); }
    }

    public class WshShortcut
    {
        private readonly string _ruta;

        public WshShortcut(string ruta) { _ruta = ruta; }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            // En Windows el escritorio siempre existe; aquí puede faltar (~/Desktop).
            Directory.CreateDirectory(Path.GetDirectoryName(_ruta));
            File.WriteAllText(_ruta,
                "[Acceso]\n" +
                "TargetPath=" + TargetPath + "\n" +
                "Arguments=" + Arguments + "\n" +
                "WorkingDirectory=" + WorkingDirectory + "\n" +
                "Description=" + Description + "\n" +
                "IconLocation=" + IconLocation + "\n", new UTF8Encoding(false));
        }
    }
}
