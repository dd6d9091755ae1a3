/*
 * Lets the user choose which reference mass lists to show (peptide, fragment and small-molecule
 * charge states, or imported custom lists) and writes those choices back into the shared
 * MassInfoData. The constructor copies the current flags from mdata into check boxes and builds a
 * tree containing only the groups the workflow model supports. Clicking a box sets mdata.mode at
 * once and clears every box in the other groups, so only one group is active. The chosen flags are
 * compared with mdata and copied into it only when OK is pressed, which also sets Changed. The
 * side panel, widened by the Custom button, collects column and separator settings that AddCustom
 * uses to import a file as a new, checked custom list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BaseLib.Mol;
using BaseLib.Param;
using BaseLib.Parse;
using BaseLib.Query;
using BaseLib.Util;
using ObdaLio.Basic;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace ObdaLio.Masses {
    public partial class MassInfoWindow : Window {
        /// <summary>
        /// Fixed widths of the tree pane and the side panel. The collapse and expand methods add
        /// them to a 16-unit margin, so collapsed is 236 and expanded is 636.
        /// </summary>
        public static int mainWidth = 220;
        public static int auxWidth = 400;

        /// <summary>
        /// Shared with the caller and changed in place. Mode changes on every click, the show flags
        /// only in SetNewValues, and the custom lists in AddCustom.
        /// </summary>
        private readonly MassInfoData mdata;

        /// <summary>
        /// Both are built by CreateCustomPanel and must exist before the constructor adds the panel
        /// or AddCustom reads the parameters.
        /// </summary>
        private ParameterPanel customParameterPanel;
        private Parameters customParameters;
        /// <summary>
        /// Parent node for custom lists. It is always in the tree, even when the model has no
        /// peptide or small-molecule masses.
        /// </summary>
        private readonly TreeViewItem customTreeItem;

        private readonly CheckBox peptidesCharge1Box = new CheckBox {Content = "Charge 1"};
        private readonly CheckBox peptidesCharge2Box = new CheckBox {Content = "Charge 2"};
        private readonly CheckBox peptidesCharge3Box = new CheckBox {Content = "Charge 3"};
        private readonly CheckBox fragmentsYCharge1Box = new CheckBox {Content = "y ion series; charge 1"};
        private readonly CheckBox fragmentsYCharge2Box = new CheckBox {Content = "y ion series; charge 2"};
        private readonly CheckBox fragmentsBCharge1Box = new CheckBox {Content = "b ion series; charge 1"};
        private readonly CheckBox fragmentsBCharge2Box = new CheckBox {Content = "b ion series; charge 2"};
        private readonly CheckBox smallMoleculesCharge1Box = new CheckBox {Content = "Charge 1"};
        private readonly CheckBox smallMoleculesCharge2Box = new CheckBox {Content = "Charge 2"};
        /// <summary>
        /// Cleared together with the other groups whenever a box outside this group is checked.
        /// </summary>
        private readonly List<CheckBox> andromedaBoxes = new List<CheckBox>();
        /// <summary>
        /// Holds only the lists added while this window is open. They match, in order, the last
        /// entries of mdata.showCustom.
        /// </summary>
        private readonly List<CheckBox> customBoxes = new List<CheckBox>();

        /// <summary>
        /// Set by the side-panel buttons. AddButton_OnClick reads it to choose what to import, and
        /// it starts as false.
        /// </summary>
        private bool isCustom;
        /// <summary>
        /// Set by SetNewValues or AddCustom, and reset at the end of the constructor.
        /// </summary>
        public bool Changed { get; private set; }

        public MassInfoWindow(MassInfoData mdata, IWorkflowModel wmodel) {
            InitializeComponent();

            this.mdata = mdata;

            // The check boxes start from the stored flags. mdata is left unchanged until OK.
            peptidesCharge1Box.IsChecked = mdata.showPeptides1;
            peptidesCharge2Box.IsChecked = mdata.showPeptides2;
            peptidesCharge3Box.IsChecked = mdata.showPeptides3;
            fragmentsYCharge1Box.IsChecked = mdata.showFragmentsY1;
            fragmentsYCharge2Box.IsChecked = mdata.showFragmentsY2;
            fragmentsBCharge1Box.IsChecked = mdata.showFragmentsB1;
            fragmentsBCharge2Box.IsChecked = mdata.showFragmentsB2;
            smallMoleculesCharge1Box.IsChecked = mdata.showSmallMolecules1;
            smallMoleculesCharge2Box.IsChecked = mdata.showSmallMolecules2;

            // Each group sends its clicks to its own handler, which marks that group as the
            // current mode and clears the other groups.
            peptidesCharge1Box.Click += (sender, args) => UncheckFromPeptides((CheckBox)sender);
            peptidesCharge2Box.Click += (sender, args) => UncheckFromPeptides((CheckBox)sender);
            peptidesCharge3Box.Click += (sender, args) => UncheckFromPeptides((CheckBox)sender);
            fragmentsYCharge1Box.Click += (sender, args) => UncheckFromFragments((CheckBox)sender);
            fragmentsYCharge2Box.Click += (sender, args) => UncheckFromFragments((CheckBox)sender);
            fragmentsBCharge1Box.Click += (sender, args) => UncheckFromFragments((CheckBox)sender);
            fragmentsBCharge2Box.Click += (sender, args) => UncheckFromFragments((CheckBox)sender);
            smallMoleculesCharge1Box.Click += (sender, args) => UncheckFromSmallMolecules((CheckBox)sender);
            smallMoleculesCharge2Box.Click += (sender, args) => UncheckFromSmallMolecules((CheckBox)sender);

            // The Andromeda button and the peptide and fragment groups are shown only for models
            // with peptide masses.
            if (!wmodel.HasPeptideMasses) {
                AndromedaButton.Visibility = Visibility.Hidden;
            }

            if (wmodel.HasPeptideMasses) {
                var peptidesTreeItem = new TreeViewItem {Header = "Peptides", IsExpanded = true};
                TreeView1.Items.Add(peptidesTreeItem);
                peptidesTreeItem.Items.Add(peptidesCharge1Box);
                peptidesTreeItem.Items.Add(peptidesCharge2Box);
                peptidesTreeItem.Items.Add(peptidesCharge3Box);
                var fragmentsTreeItem = new TreeViewItem {Header = "Peptide fragments", IsExpanded = true};
                TreeView1.Items.Add(fragmentsTreeItem);
                fragmentsTreeItem.Items.Add(fragmentsYCharge1Box);
                fragmentsTreeItem.Items.Add(fragmentsBCharge1Box);
                fragmentsTreeItem.Items.Add(fragmentsYCharge2Box);
                fragmentsTreeItem.Items.Add(fragmentsBCharge2Box);
            }
            if (wmodel.HasSmallMoleculeMasses) {
                var smallMoleculesTreeItem = new TreeViewItem {Header = "Small molecules", IsExpanded = true};
                TreeView1.Items.Add(smallMoleculesTreeItem);
                smallMoleculesTreeItem.Items.Add(smallMoleculesCharge1Box);
                smallMoleculesTreeItem.Items.Add(smallMoleculesCharge2Box);
            }
            if (wmodel.HasPeptideMasses) {
                // This node gets no children here.
                var andromedaTreeItem = new TreeViewItem {Header = "Andromeda peptide list", IsExpanded = true};
                TreeView1.Items.Add(andromedaTreeItem);
            }
            customTreeItem = new TreeViewItem {Header = "Custom mass list", IsExpanded = true};
            TreeView1.Items.Add(customTreeItem);
            // Must come before the panel is added to ParamPanel, because this call creates
            // customParameterPanel.
            CreateCustomPanel();
            ParamPanel.Children.Add(customParameterPanel);
            // Set last, so nothing done while building the window counts as a user change.
            Changed = false;
        }

        public void CreateCustomPanel() {
            customParameterPanel = new ParameterPanel();
            // Choice 0 reads an m/z column directly. Choice 1 reads a mass column plus a charge,
            // which AddCustom uses to turn masses into m/z. The Separator index picks tab (0) or
            // comma (1).
            customParameters = new Parameters(new Parameter[] {
                new SingleChoiceWithSubParams("Column") {
                    Values = new[] {
                        "File contains 'm/z' column",
                        "File contains 'Mass' column"
                    },
                    SubParams = new[] {
                        new Parameters(new Parameter[] {
                            new StringParam("m/z column name", "m/z") 
                        }),
                        new Parameters(new Parameter[] {
                            new StringParam("Mass column name", "Mass"),
                            new IntParam("Charge", 1)
                        })
                    },
                    TotalWidth = 310,
                    ParamNameWidth = 110
                },
                new SingleChoiceParam("Separator") {
                    Values = new[] {
                        "Tab character",
                        "Comma"
                    },
                }
            });
            customParameterPanel.Init(customParameters, 60, 390);
            customParameterPanel.VerticalAlignment = VerticalAlignment.Top;
            customParameterPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
        }

        public void CollapseSideWindow() {
            // Setting Width, MinWidth and MaxWidth to one value stops the user from resizing the
            // window.
            Width = mainWidth + 16;
            MinWidth = mainWidth + 16;
            MaxWidth = mainWidth + 16;
        }

        public void ExpandSideWindow() {
            Width = mainWidth + auxWidth + 16;
            MinWidth = mainWidth + auxWidth + 16;
            MaxWidth = mainWidth + auxWidth + 16;
        }

        /// <summary>
        /// Same pattern as the other handlers for the Andromeda group. The mode is set even when
        /// the box is being unchecked, and other groups are cleared only when it becomes checked.
        /// </summary>
        private void UncheckFromAndromeda(ToggleButton sender) {
            mdata.mode = MassListMode.AndromedaLists;
            if (sender.IsChecked == true) {
                fragmentsYCharge1Box.IsChecked = false;
                fragmentsYCharge2Box.IsChecked = false;
                fragmentsBCharge1Box.IsChecked = false;
                fragmentsBCharge2Box.IsChecked = false;
                peptidesCharge1Box.IsChecked = false;
                peptidesCharge2Box.IsChecked = false;
                peptidesCharge3Box.IsChecked = false;
                smallMoleculesCharge1Box.IsChecked = false;
                smallMoleculesCharge2Box.IsChecked = false;
                foreach (var cb in customBoxes) cb.IsChecked = false;
            }
        }

        /// <summary>
        /// Also called directly by AddCustom, because setting IsChecked in code raises no Click.
        /// </summary>
        private void UncheckFromCustom(ToggleButton sender) {
            mdata.mode = MassListMode.CustomLists;
            if (sender.IsChecked == true) {
                fragmentsYCharge1Box.IsChecked = false;
                fragmentsYCharge2Box.IsChecked = false;
                fragmentsBCharge1Box.IsChecked = false;
                fragmentsBCharge2Box.IsChecked = false;
                peptidesCharge1Box.IsChecked = false;
                peptidesCharge2Box.IsChecked = false;
                peptidesCharge3Box.IsChecked = false;
                smallMoleculesCharge1Box.IsChecked = false;
                smallMoleculesCharge2Box.IsChecked = false;
                foreach (var cb in andromedaBoxes) cb.IsChecked = false;
            }
        }

        private void UncheckFromSmallMolecules(ToggleButton sender) {
            mdata.mode = MassListMode.SmallMolecules;
            // Boxes in the sender's own group are left alone, so several small-molecule charges
            // can be checked together.
            if (sender.IsChecked == true) {
                fragmentsYCharge1Box.IsChecked = false;
                fragmentsYCharge2Box.IsChecked = false;
                fragmentsBCharge1Box.IsChecked = false;
                fragmentsBCharge2Box.IsChecked = false;
                peptidesCharge1Box.IsChecked = false;
                peptidesCharge2Box.IsChecked = false;
                peptidesCharge3Box.IsChecked = false;
                foreach (var cb in andromedaBoxes) cb.IsChecked = false;
                foreach (var cb in customBoxes) cb.IsChecked = false;
            }
        }

        private void UncheckFromFragments(ToggleButton sender) {
            // Every y and b box maps to the single mode PeptideFragments, and the ion series and
            // charge are kept only in the per-box flags.
            mdata.mode = MassListMode.PeptideFragments;
            if (sender.IsChecked == true) {
                peptidesCharge1Box.IsChecked = false;
                peptidesCharge2Box.IsChecked = false;
                peptidesCharge3Box.IsChecked = false;
                smallMoleculesCharge1Box.IsChecked = false;
                smallMoleculesCharge2Box.IsChecked = false;
                foreach (var cb in andromedaBoxes) cb.IsChecked = false;
                foreach (var cb in customBoxes) cb.IsChecked = false;
            }
        }

        private void UncheckFromPeptides(ToggleButton sender) {
            // The mode is written into mdata at click time, so it stays even if the dialog is
            // later cancelled.
            mdata.mode = MassListMode.PeptdeMasses;
            if (sender.IsChecked == true) {
                fragmentsYCharge1Box.IsChecked = false;
                fragmentsYCharge2Box.IsChecked = false;
                fragmentsBCharge1Box.IsChecked = false;
                fragmentsBCharge2Box.IsChecked = false;
                smallMoleculesCharge1Box.IsChecked = false;
                smallMoleculesCharge2Box.IsChecked = false;
                foreach (var cb in andromedaBoxes) cb.IsChecked = false;
                foreach (var cb in customBoxes) cb.IsChecked = false;
            }
        }

        /// <summary>
        /// Leaves the show flags in mdata untouched, because SetNewValues is not called.
        /// </summary>
        private void CancelButtonClick(object sender, RoutedEventArgs e) {
            DialogResult = false;
            Close();
        }

        private void OkButtonClick(object sender, RoutedEventArgs e) {
            // SetNewValues runs after DialogResult is set, so the caller sees the updated mdata
            // once ShowDialog returns.
            DialogResult = true;
            SetNewValues();
            Close();
        }

        private void SetNewValues()
        {
            // The old values must be compared before they are overwritten below. A null IsChecked
            // counts as a difference from false and sets Changed.
            if (mdata.showPeptides1 != peptidesCharge1Box.IsChecked) Changed = true;
            if (mdata.showPeptides2 != peptidesCharge2Box.IsChecked) Changed = true;
            if (mdata.showPeptides3 != peptidesCharge3Box.IsChecked) Changed = true;
            if (mdata.showFragmentsY1 != fragmentsYCharge1Box.IsChecked) Changed = true;
            if (mdata.showFragmentsY2 != fragmentsYCharge2Box.IsChecked) Changed = true;
            if (mdata.showFragmentsB1 != fragmentsBCharge1Box.IsChecked) Changed = true;
            if (mdata.showFragmentsB2 != fragmentsBCharge2Box.IsChecked) Changed = true;
            if (mdata.showSmallMolecules1 != smallMoleculesCharge1Box.IsChecked) Changed = true;
            if (mdata.showSmallMolecules2 != smallMoleculesCharge2Box.IsChecked) Changed = true;

            // Comparing with true maps an unchecked or null box to false.
            mdata.showPeptides1 = peptidesCharge1Box.IsChecked == true;
            mdata.showPeptides2 = peptidesCharge2Box.IsChecked == true;
            mdata.showPeptides3 = peptidesCharge3Box.IsChecked == true;
            mdata.showFragmentsY1 = fragmentsYCharge1Box.IsChecked == true;
            mdata.showFragmentsY2 = fragmentsYCharge2Box.IsChecked == true;
            mdata.showFragmentsB1 = fragmentsBCharge1Box.IsChecked == true;
            mdata.showFragmentsB2 = fragmentsBCharge2Box.IsChecked == true;
            mdata.showSmallMolecules1 = smallMoleculesCharge1Box.IsChecked == true;
            mdata.showSmallMolecules2 = smallMoleculesCharge2Box.IsChecked == true;
            // The boxes from this window cover the tail of showCustom. For example, with 3 earlier
            // lists and 2 added now, Count is 5 and the offset is 3, so the boxes map to indices 3
            // and 4.
            int customOffset = mdata.showCustom.Count - customBoxes.Count;
            for (int i = 0; i < customBoxes.Count; i++) {
                if (mdata.showCustom[customOffset + i] != customBoxes[i].IsChecked) Changed = true;
                mdata.showCustom[customOffset + i] = customBoxes[i].IsChecked == true;
            }

        }

        private void CustomButtonClick(object sender, RoutedEventArgs e) {
            // Only this path widens the window to show the custom parameter panel.
            isCustom = true;
            ExpandSideWindow();
        }

        private void AndromedaButtonClick(object sender, RoutedEventArgs e) {
            isCustom = false;
        }

        private void ColapseButton_OnClick(object sender, RoutedEventArgs e) {
            CollapseSideWindow();
        }


        private void AddCustom() {
            // Reads the side panel settings and imports one delimited file as a custom mass list.
            // It stops with a message on an invalid charge or a missing column, and does nothing
            // if the dialog is cancelled.
            var columnP = customParameters.GetSingleChoiceWithSubParams("Column");
            var pars = columnP.GetSubParameters();
            // Charge 0 means the values are already m/z and need no conversion.
            int charge = 0;
            string massColumnName;
            if (columnP.Value == 0) {
                massColumnName = pars.GetStringParam("m/z column name").Value;
            } else {
                massColumnName = pars.GetStringParam("Mass column name").Value;
                charge = pars.GetIntParam("Charge").Value;
                // Charge 0 is refused for the Mass option because the conversion below divides by
                // it.
                if (charge == 0) {
                    MessageBox.Show("Charge = 0 is not valid.");
                    return;
                }
            }
            // The separator choice also decides the file filter offered in the dialog.
            bool commaSep = customParameters.GetSingleChoiceParam("Separator").Value == 1;
            var sep = commaSep ? ',' : '\t';
            var ofd = new OpenFileDialog {
                Title = "Import custom m/z list...",
                Filter = commaSep ? "CSV (Comma delimited) (*.csv)|*.csv|All files (*.*)|*.*" : "Text (Tab delimited) (*.txt)|*.txt|All files (*.*)|*.*"
            };
            if (ofd.ShowDialog() != true) return;
            string fn = ofd.FileName;
            string[] titles = TabSep.GetColumnNames(fn, sep);
            int massIndex = -1;
            // Header matching ignores case and takes the first match.
            for (int i = 0; i < titles.Length; i++) {
                if (titles[i].ToLower().Equals(massColumnName.ToLower())) {
                    massIndex = i;
                    break;
                }
            }
            if (massIndex < 0) {
                MessageBox.Show("A column named '" + massColumnName + "' was expected.");
                return;
            }
            // The header's own spelling is used, not the user's text, so the column read matches
            // the file exactly.
            string text = titles[massIndex];
            double[] masses = TabSep.GetDoubleColumn(text, fn, sep);
            if (charge != 0) {
                for (int i = 0; i < masses.Length; i++) {
                    // Neutral mass becomes m/z: mass / |z| + sign(z) × proton mass. For example,
                    // 1000 at charge 2 gives 500 plus one proton mass, and at charge -1 gives 1000
                    // minus one proton mass.
                    masses[i] = masses[i] / Math.Abs(charge) + Math.Sign(charge) * Molecule.massProton;
                }
            }
            // Every other column is kept as annotation for the list.
            var ctitles = titles.RemoveAtIndex(massIndex);
            var ccols = TabSep.GetColumns(ctitles, fn, 0, sep);
            // One permutation, taken from the masses, is applied to the masses and to every
            // annotation column, so each row stays together.
            int[] order = masses.Order();
            masses = masses.SubArray(order);
            for (int i = 0; i < ccols.Length; i++) {
                ccols[i] = ccols[i].SubArray(order);
            }
            string desc = Path.GetFileName(fn);
            // The file name is the default label, and the user can rename it by double-clicking.
            var cb = new CheckBox {
                Content = desc,
                IsChecked = true
            };
            // Adding a list always counts as a change, even when its box is left checked.
            Changed = true;
            cb.Click += (sender, args) => UncheckFromCustom((CheckBox)sender);
            cb.MouseDoubleClick += (sender, args) => {
                var popup = new StringQueryWindow((string)cb.Content);
                if (popup.ShowDialog() == true) cb.Content = popup.Value;
            };
            // Clears the other groups and sets CustomLists mode, as a user click on the new box
            // would.
            UncheckFromCustom(cb);
            // customBoxes, showCustom and customData each get one entry per import, so their
            // indices stay in step for SetNewValues and for readers of mdata.
            customBoxes.Add(cb);
            customTreeItem.Items.Add(cb);
            mdata.showCustom.Add(true);
            mdata.customData.Add(new CustomMassListData(masses, ctitles, ccols));
        }

        private void AddAndromeda() {
        }

        private void AddButton_OnClick(object sender, RoutedEventArgs e) {
            // Imports according to the last side button pressed, then always collapses the side
            // panel, even if the import was cancelled or failed.
            if (isCustom) {
                AddCustom();
            } else {
                AddAndromeda();
            }
            CollapseSideWindow();
        }
    }
}
