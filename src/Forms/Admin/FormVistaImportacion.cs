/*
 * Shows, in a modal dialog, the rows read from the cost workbook before they are saved. A summary
 * line gives counts per sheet and per group, and a grid shows one line per row, greying those with
 * no price at all. The user picks whether the stock column is a minimum or a current quantity, and
 * whether to update existing products. After OK, the caller reads those choices through the two
 * properties before disposing the form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using VentaFacil.Core;
using VentaFacil.UI;
using Renglon = VentaFacil.Core.ListaCostos.Renglon;

namespace VentaFacil.Forms.Admin
{
    /// <summary>Muestra qué trae el Excel antes de importar, para que el dueño no adivine.</summary>
    public class FormVistaImportacion : Dialogo
    {
        private readonly RadioButton _existencia, _minimo;
        private readonly CheckBox _actualizar;

        /// <summary>
        /// These read the controls directly, so they must be read before the form is disposed.
        /// </summary>
        public bool StockEsExistencia { get { return _existencia.Checked; } }
        public bool ActualizarExistentes { get { return _actualizar.Checked; } }

        public FormVistaImportacion(List<Renglon> datos, List<string> avisos)
            : base("Importar lista de costos", 980, 620)
        {
            // One "sheet: count" entry per sheet, in order of first appearance.
            var hojas = datos.GroupBy(d => d.Hoja).Select(h => h.Key + ": " + h.Count()).ToArray();
            // Counts the raw group values, so case variants count separately and an empty group
            // counts as one. The import later uppercases groups and maps an empty one to GENERAL.
            int grupos = datos.Select(d => d.Grupo).Distinct().Count();
            Controls.Add(Ui.Etiqueta("Se encontraron " + datos.Count + " productos en " + grupos + " proveedores/grupos   (" + string.Join(",  ", hojas) + ")", 16, 12, Tema.Negrita, Tema.Azul));

            var g = new DataGridView { Left = 16, Top = 40, Width = 948, Height = 380 };
            Ui.EstiloGrid(g);
            g.Font = new Font("Segoe UI", 9f);
            foreach (var t in new[] { "Grupo", "Producto", "Stock", "Bulto", "Trae", "Costo", "Mayoreo", "Desde", "Med. may.", "Desde ", "Menudeo", "Venta" })
                g.Columns.Add(Ui.Columna(t, t, t == "Producto" ? 30 : t == "Grupo" ? 14 : 8, t == "Producto" || t == "Grupo" ? false : true));
            foreach (var d in datos)
            {
                // Values follow the header order; the last column shows whether the row sells by
                // piece or by kg.
                int i = g.Rows.Add(d.Grupo, d.Producto, F(d.Stock), D(d.Bulto), F(d.Trae), D(d.Costo), D(d.Mayoreo), F(d.MayoreoDesde), D(d.Medio), F(d.MedioDesde), D(d.Menudeo), d.PorPieza ? "pieza" : "kg");
                // El precio de venta es el menudeo; si la fila lo trae vacío ni medio ni mayoreo, la marcamos.
                if (!(d.Menudeo ?? d.Medio ?? d.Mayoreo).HasValue) g.Rows[i].DefaultCellStyle.ForeColor = Tema.Humo;
            }
            Controls.Add(g);

            int y = 430;
            Controls.Add(Ui.Etiqueta("La columna STOCK del Excel es:", 16, y + 4, Tema.Negrita));
            // Both radio buttons share the form as their container, so they exclude each other.
            // Minimum is the default, which makes StockEsExistencia false unless the user changes
            // it.
            _minimo = new RadioButton { Text = "Stock mínimo (avisar cuando quede poco)", Left = 260, Top = y, Width = 320, Checked = true };
            _existencia = new RadioButton { Text = "Existencia actual (lo que hay ahorita)", Left = 590, Top = y, Width = 330 };
            Controls.Add(_minimo); Controls.Add(_existencia);
            y += 32;

            _actualizar = new CheckBox { Text = "Si el producto ya existe (mismo nombre), actualizar su costo y precios", Left = 16, Top = y, Width = 900, Checked = true };
            Controls.Add(_actualizar);
            y += 30;

            Controls.Add(Ui.Etiqueta("Los renglones en gris no tienen precio y no se importarán. Cada proveedor/grupo del Excel se vuelve un grupo en VentaFácil.", 16, y, null, Tema.Humo));
            // Import warnings appear only when there are any, in the caution colour, below the
            // grey note.
            if (avisos.Count > 0) Controls.Add(Ui.Etiqueta(string.Join("  ", avisos), 16, y + 20, null, Tonos.Fuerte(Tono.Cuidado)));

            // Setting DialogResult on a modal form closes it. Esc maps to Cancelar through
            // CancelButton.
            var ok = Ui.Boton("Importar " + datos.Count + " productos", 620, ClientSize.Height - 56, 200, 42, (s, e) => { DialogResult = DialogResult.OK; }, true);
            var no = Ui.Boton("Cancelar (Esc)", 830, ClientSize.Height - 56, 134, 42, (s, e) => { DialogResult = DialogResult.Cancel; });
            Controls.Add(ok); Controls.Add(no);
            CancelButton = no;
        }

        /// <summary>
        /// Formats as money, or gives an empty cell when there is no value.
        /// </summary>
        private static string D(decimal? v) { return v.HasValue ? Fmt.Dinero(v.Value) : ""; }
        // Cantidad cruda (3, 6.5…); vacío si no hay ninguna.
        private static string F(decimal? v) { return v.HasValue ? Fmt.Dec(v.Value) : ""; }
    }
}
