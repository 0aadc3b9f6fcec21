/*
 * Standalone repair tool plus a recovery prompt used when the database fails to open. Ejecutar
 * refuses to run if another holder of the named mutex exists, then opens the dialog, whose Revisar
 * runs six checks through Seccion. Seccion reports and logs each failure and moves on, so one
 * broken check does not stop the rest. Checks 4 and 5 set _basePudoLeerse and _mejorRespaldo,
 * which decide whether the restore button is enabled and which backup Restaurar uses.
 * RecuperarBase is a separate static path that offers the newest good backup directly.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VentaFacil.Data;
using VentaFacil.UI;

namespace VentaFacil.Forms.Reparar
{
    public class FormReparar : Dialogo
    {
        private readonly TextBox _salida;
        private readonly Button _btnRestaurar;
        /// <summary>
        /// Set only when check 4 gets "ok"; reset at the start of every Revisar.
        /// </summary>
        private bool _basePudoLeerse;
        /// <summary>
        /// Path of the newest good backup found by check 5, or null when there is none.
        /// </summary>
        private string _mejorRespaldo;

        private FormReparar() : base("Reparar VentaFácil", 720, 560)
        {
            Controls.Add(Ui.Etiqueta("Revisión y reparación", 16, 12, Tema.Grande, Tema.Azul));
            Controls.Add(Ui.Etiqueta("Esta revisión no borra sus ventas ni sus productos.", 16, 56, null, Tema.Humo));

            _salida = new TextBox
            {
                Left = 16, Top = 90, Width = 688, Height = 370, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, Font = new System.Drawing.Font("Consolas", 10f),
                BackColor = Tema.Crema
            };
            Controls.Add(_salida);

            Controls.Add(Ui.Boton("Revisar otra vez", 16, 474, 180, 44, delegate { Revisar(); }, false));
            _btnRestaurar = Ui.Boton("Restaurar último respaldo bueno", 208, 474, 300, 44, delegate { Restaurar(); }, false);
            // Stays disabled until a run finds an unreadable base and a backup to restore.
            _btnRestaurar.Enabled = false;
            Controls.Add(_btnRestaurar);
            Controls.Add(Ui.Boton("Cerrar", 556, 474, 148, 44, delegate { Close(); }, false));

            Shown += delegate { Revisar(); };
        }

        public static void Ejecutar()
        {
            bool unico;
            // unico comes back false when the name is already held elsewhere; the mutex is
            // disposed at the end of the using block.
            using (new Mutex(true, "VentaFacil_PDV_Unico", out unico))
            {
                if (!unico)
                {
                    Ui.Aviso("VentaFácil está abierto. Ciérrelo y vuelva a usar 'Reparar VentaFácil'.", "VentaFácil");
                    return;
                }

                // Called before any form is created, as WinForms requires for
                // SetCompatibleTextRenderingDefault.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Runs before the form opens, since checks 3 and 4 read Db.Carpeta and Db.Archivo.
                Db.PrepararRutas();
                using (FormReparar f = new FormReparar())
                {
                    f.ShowDialog();
                }
            }
        }

        /// <summary>Si al abrir la base detecta corrupción, ofrece restaurar el respaldo más reciente.</summary>
        public static bool RecuperarBase(string motivo)
        {
            // buenos[0] is used as the newest backup, as in check 5.
            var buenos = Salud.RespaldosBuenos();
            if (buenos.Count == 0)
            {
                Ui.Error("La base de datos no se puede abrir y no hay respaldos buenos.\n\n" +
                    "Abra 'Reparar VentaFácil' en el escritorio para revisar.", "VentaFácil");
                return false;
            }

            string fecha = File.GetLastWriteTime(buenos[0]).ToString("dd/MM/yyyy HH:mm");
            if (!Ui.Confirmar("La base de datos no se puede leer.\n\n" + motivo +
                    "\n\n¿Restaurar el último respaldo bueno (" + fecha + ")?\n" +
                    "Lo que se hizo después de esa fecha no se recupera. La base dañada se guarda aparte.", "VentaFácil"))
            {
                // Declining leaves the files untouched and returns false.
                return false;
            }

            try
            {
                Salud.Restaurar(buenos[0]);
                return true;
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "No se pudo restaurar. Abra 'Reparar VentaFácil' en el escritorio.");
                return false;
            }
        }

        private void Agregar(string linea)
        {
            _salida.AppendText(linea + Environment.NewLine);
        }

        private void Revisar()
        {
            // Clears the output and state so a rerun does not carry over the previous result.
            _salida.Text = "";
            _basePudoLeerse = false;
            _mejorRespaldo = null;

            Seccion("1. Programa", delegate
            {
                Agregar("   " + Instalacion.Reinstalar());
            });

            Seccion("2. Motor de base de datos", delegate
            {
                // En memoria: probar el motor no debe crear (vacío) ni abrir el archivo de datos.
                using (var cn = new System.Data.SQLite.SQLiteConnection("Data Source=:memory:")) { cn.Open(); }
                Agregar("   [OK] Funciona correctamente.");
            });

            Seccion("3. Carpeta de datos", delegate
            {
                Agregar("   " + Db.Carpeta);
                // Writes and deletes a probe file to prove write access; any failure is reported
                // by Seccion as [ERROR].
                string prueba = Path.Combine(Db.Carpeta, ".prueba");
                Directory.CreateDirectory(Db.Carpeta);
                File.WriteAllText(prueba, "ok");
                File.Delete(prueba);
                Agregar("   [OK] Se puede escribir.");
            });

            Seccion("4. Base de datos", delegate
            {
                // A missing file is only a notice, but _basePudoLeerse stays false, so the summary
                // reports a problem and restore is offered if a backup exists.
                if (!File.Exists(Db.Archivo))
                {
                    Agregar("   [AVISO] Todavía no existe. Se creará al abrir VentaFácil.");
                    return;
                }

                string resultado = Salud.Revisar(Db.Archivo);
                // Salud.Revisar returns "ok" for a healthy base; any other text is the problem
                // shown to the user.
                if (resultado == "ok")
                {
                    _basePudoLeerse = true;
                    try
                    {
                        // A failed REINDEX is only a notice; the base still counts as readable.
                        Db.Exec("REINDEX");
                    }
                    catch (Exception ex)
                    {
                        Agregar("   [AVISO] No se reconstruyeron los índices: " + ex.Message);
                    }
                    Agregar("   [OK] La base se lee completa.");
                    Agregar("   Ventas: " + Db.Scalar("SELECT COUNT(*) FROM ventas") +
                        "   Productos: " + Db.Scalar("SELECT COUNT(*) FROM productos"));
                }
                else
                {
                    Agregar("   [DAÑADA] " + resultado);
                }
            });

            Seccion("5. Respaldos", delegate
            {
                var buenos = Salud.RespaldosBuenos();
                if (buenos.Count == 0)
                {
                    Agregar("   [AVISO] No hay respaldos buenos todavía.");
                }
                else
                {
                    _mejorRespaldo = buenos[0];
                    Agregar("   [OK] " + buenos.Count + " respaldo(s) bueno(s). El más reciente: " +
                        File.GetLastWriteTime(buenos[0]).ToString("dd/MM/yyyy HH:mm"));
                }
            });

            Seccion("6. Accesos del escritorio", delegate
            {
                Instalacion.CrearAccesos();
                Agregar("   [OK] Creados o actualizados.");
            });

            // Restore is offered only when the base could not be read and a good backup exists.
            _btnRestaurar.Enabled = !_basePudoLeerse && _mejorRespaldo != null;
            Agregar("");
            Agregar(_basePudoLeerse
                ? "Revisión terminada. No hay nada que restaurar."
                : "Hay un problema con la base. Puede restaurar el último respaldo bueno.");
        }

        private void Seccion(string titulo, Action revisar)
        {
            Agregar(titulo);
            try
            {
                // Exceptions are caught per section so the later sections still run.
                revisar();
            }
            catch (Exception ex)
            {
                Agregar("   [ERROR] " + ex.Message);
                Log.Error(ex, "Reparar: " + titulo);
            }
        }

        private void Restaurar()
        {
            if (_mejorRespaldo == null) return;
            string fecha = File.GetLastWriteTime(_mejorRespaldo).ToString("dd/MM/yyyy HH:mm");
            if (!Ui.Confirmar("Se reemplazará la base dañada con el respaldo del " + fecha + ".\n" +
                    "Lo que se hizo después de esa fecha no se recupera. La base dañada se guarda aparte.\n\n¿Restaurar?", "VentaFácil"))
            {
                return;
            }

            try
            {
                // Salud.Restaurar returns the path where the damaged base was kept.
                string danada = Salud.Restaurar(_mejorRespaldo);
                // The checks run again first because Revisar clears the output; the message is
                // appended afterward so it stays visible.
                Revisar();
                Agregar("");
                Agregar("[OK] Base restaurada. La dañada se guardó en: " + danada);
            }
            catch (Exception ex)
            {
                Ui.Error(ex, "Restaurar");
            }
        }
    }
}
