/*
 * Collects one material's code, description, unit, category and prices, and hands back a
 * MaterialRow in Result when accepted. Constructor arguments prefill the fields and the title, and
 * Loaded chooses where focus starts. OnAcceptClick checks the code, builds the row and
 * recalculates its UF values with the rate fixed at construction; Enter and Escape map to accept
 * and cancel.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MileTo.Wpf.Features.Cubicacion
{
    public partial class QuickAddMaterialDialog : Window
    {
        /// <summary>
        /// UF rate used when accepting; a constructor value of zero or less falls back to
        /// PriceConversion.DefaultValorUfClp.
        /// </summary>
        private readonly decimal valorUfClp;

        /// <summary>
        /// Stays null unless the accept path completes.
        /// </summary>
        public MaterialRow? Result { get; private set; }

        public QuickAddMaterialDialog(string? codigo = null, string? descripcion = null,
            string? unidad = null, string? contexto = null, decimal valorUfClp = 0m)
        {
            InitializeComponent();
            this.valorUfClp = valorUfClp > 0 ? valorUfClp : PriceConversion.DefaultValorUfClp;

            CodigoBox.Text = codigo ?? "";
            DescripcionBox.Text = descripcion ?? "";
            UnidadBox.Text = string.IsNullOrWhiteSpace(unidad) ? "UN" : unidad;
            ContextoText.Text = string.IsNullOrWhiteSpace(contexto)
                ? "Completa los campos y agrega el material al catálogo del proyecto."
                : contexto;

            // Título dinámico: incluir el código o descripción como referencia.
            if (!string.IsNullOrWhiteSpace(codigo))
            {
                // The code takes priority over the description for the title; with neither, the
                // existing title is kept.
                Title = "Agregar material al catálogo - " + codigo;
            }
            else if (!string.IsNullOrWhiteSpace(descripcion))
            {
                Title = "Agregar material al catálogo - " + descripcion;
            }

            Loaded += (_, _) =>
            {
                // Focus goes to the code box when it is empty, otherwise to the description, with
                // the text selected so typing overwrites it.
                if (string.IsNullOrWhiteSpace(CodigoBox.Text))
                {
                    CodigoBox.Focus();
                    CodigoBox.SelectAll();
                }
                else
                {
                    DescripcionBox.Focus();
                    DescripcionBox.SelectAll();
                }
            };
        }

        private void OnAcceptClick(object sender, RoutedEventArgs e)
        {
            // The normalized code must not be blank; otherwise the box gets a red border, focus
            // returns to it and the dialog stays open.
            var codigo = CodeHelper.Normalize(CodigoBox.Text);
            if (string.IsNullOrWhiteSpace(codigo))
            {
                CodigoBox.BorderBrush = (System.Windows.Media.Brush)FindResource("Brush.Red");
                CodigoBox.Focus();
                return;
            }

            // Parsing uses the Chilean culture, so the dot groups thousands and the comma is the
            // decimal separator ("1.500" gives 1500, "1,5" gives 1.5). A value that does not
            // parse becomes 0 without any warning.
            decimal mat = decimal.TryParse(MatClpBox.Text,
                NumberStyles.Any, CultureInfo.GetCultureInfo("es-CL"), out var m) ? m : 0m;
            decimal mo = decimal.TryParse(MoClpBox.Text,
                NumberStyles.Any, CultureInfo.GetCultureInfo("es-CL"), out var w) ? w : 0m;

            // Blank unit and category default to "UN" and "Material"; the price date is today and
            // the update stamp comes from AppClock.
            var row = new MaterialRow
            {
                Codigo = codigo,
                Descripcion = DescripcionBox.Text.Trim(),
                Unidad = string.IsNullOrWhiteSpace(UnidadBox.Text) ? "UN" : UnidadBox.Text.Trim(),
                Categoria = string.IsNullOrWhiteSpace(CategoriaBox.Text) ? "Material" : CategoriaBox.Text.Trim(),
                MatClp = mat,
                MoClp = mo,
                FechaPrecio = DateTime.Today,
                UltimaActualizacionPrecio = AppClock.Now
            };

            // Normalization runs before the UF recalculation, so the recalculation works on the
            // normalized row.
            MaterialMoResolver.NormalizarFormulaMaterial(row);
            row.RecalcularUf(valorUfClp);

            Result = row;
            DialogResult = true;
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape cancels by setting DialogResult to false, which closes the window without
                // a Result.
                DialogResult = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && !(Keyboard.FocusedElement is Button))
            {
                // Enter accepts from any focused control except a button, so a focused button
                // keeps its own Enter handling.
                OnAcceptClick(sender, e);
                e.Handled = true;
            }
        }
    }
}
