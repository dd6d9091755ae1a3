/*
 * Modal dialog that edits a composition one element at a time. The user picks an element in a
 * combo box, or in a periodic table window, and sets its count in a numeric up-down. The
 * composition label is the only state. Each handler decodes it again with
 * ChemElements.DecodeComposition into parallel arrays of counts, symbols and masses, and the shown
 * mass is the sum of mass times count. The caller reads Composition after ShowDialog, which OK and
 * Cancel answer through DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using BaseLib.Mol;
using BaseLib.Util;
using BaseLib.Wpf;

namespace ObdaLio.AndromedaConf {
    /// <summary>
    /// Interaction logic for CompositionQueryWindow.xaml
    /// </summary>
    public partial class CompositionQueryWindow {
        /// <summary>
        /// Maps each symbol to its element. It is passed to decoding and used to append an element
        /// that is not yet in the composition; a duplicate symbol would make Dictionary.Add throw.
        /// </summary>
        private readonly Dictionary<string, ChemElement> elements;
        private PeriodicTableWindow ptw;

        public CompositionQueryWindow(string composition) {
            elements = new Dictionary<string, ChemElement>();
            InitializeComponent();
            // Combo box items are plain symbol strings in the order of ChemElements.Elements, so
            // SelectedItem must be cast to string.
            foreach (var element in ChemElements.Elements) {
                ElemComboBox.Items.Add(element.Symbol);
                elements.Add(element.Symbol, element);
            }
            InitComposition(composition);
            // A periodic table window left open is closed together with this dialog.
            Closing += (sender, args) => {
                if (ptw != null) {
                    ptw.Close();
                }
            };
        }

        // set state according to given composition
        private void InitComposition(string composition) {
            CompositionLabel.Text = composition;
            int[] c;
            string[] s;
            double[] m;
            // c, s and m come back as parallel arrays: counts, symbols and per-element masses at
            // the same index.
            ChemElements.DecodeComposition(composition, elements, out c, out s, out m);
            var ms = 0.0;
            for (int i = 0; i < m.Length; i++) {
                // With s = {C, H} and c = {2, 6}, the total is m[0]*2 + m[1]*6.
                ms += m[i]*c[i];
            }
            // InvariantCulture keeps a period as the decimal separator whatever the user's locale.
            MassLabel.Text = ms.ToString(CultureInfo.InvariantCulture);
            // The first element of the composition is preselected with its count; an empty
            // composition selects the first combo entry with count 0.
            if (s.Length > 0) {
                ElemComboBox.SelectedItem = s[0];
                NumUpDown.Value = c[0];
            } else {
                ElemComboBox.SelectedIndex = 0;
                NumUpDown.Value = 0;
            }
        }

        public string Composition {
            get { return CompositionLabel.Text; }
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void PeriodicTableButton_OnClick(object sender, RoutedEventArgs e) {
            // The table opens below this dialog, owned by it and topmost. Its Act callback only
            // changes the combo selection, which in turn loads that element's count.
            ptw = new PeriodicTableWindow {
                WindowStartupLocation = WindowStartupLocation.Manual,
                Top = Top + Height,
                Left = Left,
                Owner = this,
                Act = element => { ElemComboBox.SelectedItem = element.Symbol; },
                Topmost = true
            };
            // The button stays disabled until the table closes, so only one table window is open
            // at a time.
            PeriodicTableButton.IsEnabled = false;
            ptw.Show();
            ptw.Closing +=
                (o, args) => PeriodicTableButton.IsEnabled = true;
        }

        private void ElemComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
            int[] c;
            string[] s;
            double[] m;
            ChemElements.DecodeComposition(CompositionLabel.Text, elements, out c, out s, out m);
            // Array.IndexOf gives -1 when the selected element is absent from the composition, and
            // its count then shows as 0.
            int i = Array.IndexOf(s, (string)ElemComboBox.SelectedItem);
            NumUpDown.Value = i != -1 ? c[i] : 0;
        }

        private void NumUpDown_OnValueChanged(object sender, RoutedEventArgs e) {
            int[] c;
            string[] s;
            double[] m;
            ChemElements.DecodeComposition(CompositionLabel.Text, elements, out c, out s, out m);
            var si = (string)ElemComboBox.SelectedItem;
            var ind = Array.IndexOf(s, si);
            // An element already present has its count replaced in place. A new one is appended to
            // all three arrays, so it appears after the existing elements in the rebuilt string.
            if (ind != -1) {
                c[ind] = (int) NumUpDown.Value;
            } else {
                if (elements.ContainsKey(si)) {
                    var ce = elements[si];
                    c = new List<int>(c) {(int) NumUpDown.Value}.ToArray();
                    s = new List<string>(s) {ce.Symbol}.ToArray();
                    m = new List<double>(m) {ce.MonoIsotopicMass}.ToArray();
                } else {
                    // Selected symbols come from the same element list as the dictionary, so this
                    // is reached only if the combo box holds some other value.
                    throw new Exception("Could not find element " + si + " in list.");
                }
            }
            var mass = 0.0;
            string composition = "";
            for (int i = 0; i < m.Length; i++) {
                mass += m[i]*c[i];
                // A count of 0 drops the element, 1 writes the bare symbol, and anything else adds
                // the count in parentheses: c = {2, 0, 1} over C, H, O gives "C(2) O" after
                // trimming.
                switch (c[i]) {
                    case 0:
                        break;
                    case 1:
                        composition += string.Format(" {0}", s[i]);
                        break;
                    default:
                        composition += string.Format(" {0}({1})", s[i], c[i]);
                        break;
                }
            }
            MassLabel.Text = mass.ToString(CultureInfo.InvariantCulture);
            CompositionLabel.Text = composition.Trim();
        }
    }
}
