/*
 * Sends a block of bytes to a printer queue as one print job. Enviar picks a backend from the path
 * separator. Each backend returns null on success or an error message. Enviar turns that message,
 * or a missing native library or entry point, into a single InvalidOperationException that names
 * the document and the printer. The Windows path opens the printer, starts a RAW document, writes
 * once on one page, and closes everything in reverse order. The CUPS path creates a job, starts a
 * raw document marked as the last one, writes it and finishes it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace VentaFacil.Printing
{
    /// <summary>
    /// Envía bytes sin procesar (ESC/POS) a la cola de una impresora como un solo trabajo.
    /// En Windows por el spooler (winspool, tipo de datos RAW); donde no hay winspool
    /// (Mono en Linux) por CUPS, que es adonde imprime el propio Mono.
    /// </summary>
    public static class RawPrinter
    {
        public static void Enviar(string impresora, byte[] datos, string documento)
        {
            string error;
            try
            {
                // A backslash separator is taken as Windows; anything else goes to libcups.
                error = Path.DirectorySeparatorChar == '\\'
                    ? EnviarWindows(impresora, datos, documento)
                    : EnviarCups(impresora, datos, documento);
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // A missing DLL or function only fails when the first native call runs, so this
                // catch covers both backends.
                error = "no se encontró el sistema de impresión (" + ex.Message + ")";
            }
            // The backends return text rather than throw, so every failure reaches the caller in
            // the same format.
            if (error != null)
                throw new InvalidOperationException("No se pudo imprimir «" + documento + "» en la impresora \"" + impresora + "\": " + error);
        }

        // ---- Windows: winspool ----

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        class DocInfo
        {
            /// <summary>
            /// The field order follows the Win32 DOC_INFO_1 layout; pOutputFile is left null so the
            /// job goes to the printer, not a file.
            /// </summary>
            public string pDocName;
            public string pOutputFile;
            public string pDatatype;
        }

        /// <summary>
        /// The W entry points take UTF-16, matching the Unicode CharSet of DocInfo.
        /// </summary>
        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool OpenPrinter(string nombre, out IntPtr h, IntPtr predeterminados);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool ClosePrinter(IntPtr h);
        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern int StartDocPrinter(IntPtr h, int nivel, [In] DocInfo info);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndDocPrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool StartPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool EndPagePrinter(IntPtr h);
        [DllImport("winspool.drv", SetLastError = true)]
        static extern bool WritePrinter(IntPtr h, byte[] datos, int cuantos, out int escritos);

        /// <summary>
        /// Each open handle and started document is released by its finally, including the early
        /// returns inside the try blocks.
        /// </summary>
        static string EnviarWindows(string impresora, byte[] datos, string documento)
        {
            IntPtr h;
            if (!OpenPrinter(impresora, out h, IntPtr.Zero)) return UltimoError();
            try
            {
                // Level 1 tells the spooler the structure is DOC_INFO_1; the return value is the
                // job id, and 0 means failure.
                if (StartDocPrinter(h, 1, new DocInfo { pDocName = documento, pDatatype = "RAW" }) == 0) return UltimoError();
                try
                {
                    if (!StartPagePrinter(h)) return UltimoError();
                    int escritos;
                    bool ok = WritePrinter(h, datos, datos.Length, out escritos);
                    // The error text is built before EndPagePrinter runs, because that call would
                    // replace the last Win32 error. A short write, e.g. 300 of 512 bytes, is
                    // reported as "se enviaron 300 de 512 bytes".
                    string error = ok && escritos == datos.Length ? null : (ok ? "se enviaron " + escritos + " de " + datos.Length + " bytes" : UltimoError());
                    // The page is ended even after a failed write; the result of this call is not
                    // checked.
                    EndPagePrinter(h);
                    return error;
                }
                finally { EndDocPrinter(h); }
            }
            finally { ClosePrinter(h); }
        }

        /// <summary>
        /// This has to run right after the failing call, since any later P/Invoke with SetLastError
        /// overwrites the value.
        /// </summary>
        static string UltimoError() { return new Win32Exception(Marshal.GetLastWin32Error()).Message; }

        // ---- Linux/Mac: libcups ----

        static readonly IntPtr CupsHttpDefault = IntPtr.Zero;
        /// <summary>
        /// HTTP 100 Continue is what cupsStartDocument and cupsWriteRequestData return when they
        /// succeed.
        /// </summary>
        const int HttpContinue = 100;
        /// <summary>
        /// IPP status codes up to 2 count as success when finishing; 0x0500 is the internal-error
        /// status.
        /// </summary>
        const int IppOkConflicting = 2, IppErrorInterno = 0x0500;

        [DllImport("libcups")]
        static extern int cupsCreateJob(IntPtr http, string impresora, string titulo, int numOpciones, IntPtr opciones);
        [DllImport("libcups")]
        static extern int cupsStartDocument(IntPtr http, string impresora, int trabajo, string documento, string formato, int ultimo);
        [DllImport("libcups")]
        static extern int cupsWriteRequestData(IntPtr http, byte[] datos, UIntPtr cuantos);
        [DllImport("libcups")]
        static extern int cupsFinishDocument(IntPtr http, string impresora);
        [DllImport("libcups")]
        static extern int cupsLastError();
        [DllImport("libcups")]
        static extern IntPtr cupsLastErrorString();

        static string EnviarCups(string impresora, byte[] datos, string documento)
        {
            // The document name doubles as the job title, and no options are passed; 0 means no
            // job was created.
            int trabajo = cupsCreateJob(CupsHttpDefault, impresora, documento, 0, IntPtr.Zero);
            // CUPS da el mismo error interno cuando no conoce la cola y cuando no responde.
            if (trabajo == 0 && cupsLastError() == IppErrorInterno)
                return "CUPS no la tiene instalada o no responde (" + ErrorCups() + ")";
            if (trabajo == 0) return ErrorCups();
            // The raw format tells CUPS to pass the bytes through unfiltered; the final 1 marks
            // this as the job's only document.
            if (cupsStartDocument(CupsHttpDefault, impresora, trabajo, documento, "application/vnd.cups-raw", 1) != HttpContinue)
                return ErrorCups();
            // El documento se cierra aunque la escritura falle, para no dejar la conexión a medias.
            bool escrito = cupsWriteRequestData(CupsHttpDefault, datos, (UIntPtr)datos.Length) == HttpContinue;
            // A finish status above 2, or a failed write, returns the last CUPS error message.
            if (cupsFinishDocument(CupsHttpDefault, impresora) > IppOkConflicting || !escrito) return ErrorCups();
            return null;
        }

        /// <summary>
        /// The string belongs to libcups and is only copied here; a null pointer gives the generic
        /// text.
        /// </summary>
        static string ErrorCups() { return Marshal.PtrToStringAnsi(cupsLastErrorString()) ?? "error de CUPS"; }
    }
}
