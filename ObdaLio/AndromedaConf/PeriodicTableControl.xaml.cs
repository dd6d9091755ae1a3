/*
 * Builds a clickable periodic table with one button for each element with atomic numbers 1 through
 * 112, coloured by element type and placed in an 18-column grid. The two f-block series are set
 * apart in rows 7 and 8. The constructor fills the element dictionary, keyed by atomic number, and
 * the button-to-element map once; every button's click handler then reads them. A click copies the
 * element's colour, name, number and symbol into the main cell and passes the element to the Act
 * callback, if one has been assigned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using BaseLib.Mol;

namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Interaction logic for PeriodicTableControl.xaml
    /// </summary>
    public partial class PeriodicTableControl
    {
        /// <summary>
        /// Elements keyed by atomic number Z, with isotopic labels left out so that each Z has a
        /// single entry.
        /// </summary>
        private Dictionary<int, ChemElement> elements;
        /// <summary>
        /// Maps each generated button back to its element so the shared click logic can find which
        /// element was picked.
        /// </summary>
        private Dictionary<Button, ChemElement> b2E;

        /// <summary>
        /// Callback run with the chosen element on a click; while it is null, a click only
        /// recolours the main cell.
        /// </summary>
        public Action<ChemElement> Act { get; set; }

        public PeriodicTableControl()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because the buttons are added to Grid1, which
            // the generated component code creates.
            AddButtons();
        }

        private void AddButtons()
        {
            elements = CreateElemList();
            // Sized 113 so that the index equals the atomic number, leaving slot 0 unused. The
            // loop throws if any Z from 1 to 112 is missing from the element list.
            var buttons = new Button[113];
            b2E = new Dictionary<Button, ChemElement>();
            for (var i = 1; i <= 112; i++)
            {
                buttons[i] = CreateButton(elements[i]);
                b2E.Add(buttons[i], elements[i]);
            }

            // Positions are (column, row). Row 0 uses only the two outer columns, and rows 1 and 2
            // leave columns 2 to 11 empty, since those periods have no d-block elements.
            Add(buttons[1], 0, 0);
            Add(buttons[2], 17, 0);

            Add(buttons[3], 0, 1);
            Add(buttons[4], 1, 1);
            Add(buttons[5], 12, 1);
            Add(buttons[6], 13, 1);
            Add(buttons[7], 14, 1);
            Add(buttons[8], 15, 1);
            Add(buttons[9], 16, 1);
            Add(buttons[10], 17, 1);

            Add(buttons[11], 0, 2);
            Add(buttons[12], 1, 2);
            Add(buttons[13], 12, 2);
            Add(buttons[14], 13, 2);
            Add(buttons[15], 14, 2);
            Add(buttons[16], 15, 2);
            Add(buttons[17], 16, 2);
            Add(buttons[18], 17, 2);

            Add(buttons[19], 0, 3);
            Add(buttons[20], 1, 3);
            Add(buttons[21], 2, 3);
            Add(buttons[22], 3, 3);
            Add(buttons[23], 4, 3);
            Add(buttons[24], 5, 3);
            Add(buttons[25], 6, 3);
            Add(buttons[26], 7, 3);
            Add(buttons[27], 8, 3);
            Add(buttons[28], 9, 3);
            Add(buttons[29], 10, 3);
            Add(buttons[30], 11, 3);
            Add(buttons[31], 12, 3);
            Add(buttons[32], 13, 3);
            Add(buttons[33], 14, 3);
            Add(buttons[34], 15, 3);
            Add(buttons[35], 16, 3);
            Add(buttons[36], 17, 3);

            Add(buttons[37], 0, 4);
            Add(buttons[38], 1, 4);
            Add(buttons[39], 2, 4);
            Add(buttons[40], 3, 4);
            Add(buttons[41], 4, 4);
            Add(buttons[42], 5, 4);
            Add(buttons[43], 6, 4);
            Add(buttons[44], 7, 4);
            Add(buttons[45], 8, 4);
            Add(buttons[46], 9, 4);
            Add(buttons[47], 10, 4);
            Add(buttons[48], 11, 4);
            Add(buttons[49], 12, 4);
            Add(buttons[50], 13, 4);
            Add(buttons[51], 14, 4);
            Add(buttons[52], 15, 4);
            Add(buttons[53], 16, 4);
            Add(buttons[54], 17, 4);

            // Column 2 of rows 5 and 6 stays empty, and row 5 jumps from 56 to 72, because 57 and
            // 89 are placed at column 3 of rows 7 and 8 instead.
            Add(buttons[55], 0, 5);
            Add(buttons[56], 1, 5);
            Add(buttons[72], 3, 5);
            Add(buttons[73], 4, 5);
            Add(buttons[74], 5, 5);
            Add(buttons[75], 6, 5);
            Add(buttons[76], 7, 5);
            Add(buttons[77], 8, 5);
            Add(buttons[78], 9, 5);
            Add(buttons[79], 10, 5);
            Add(buttons[80], 11, 5);
            Add(buttons[81], 12, 5);
            Add(buttons[82], 13, 5);
            Add(buttons[83], 14, 5);
            Add(buttons[84], 15, 5);
            Add(buttons[85], 16, 5);
            Add(buttons[86], 17, 5);

            Add(buttons[87], 0, 6);
            Add(buttons[88], 1, 6);

            // Row 7 holds 58 to 71 and row 8 holds 90 to 103 in columns 4 to 17; with 57 and 89
            // added below, each series spans columns 3 to 17.
            Add(buttons[58], 4, 7);
            Add(buttons[59], 5, 7);
            Add(buttons[60], 6, 7);
            Add(buttons[61], 7, 7);
            Add(buttons[62], 8, 7);
            Add(buttons[63], 9, 7);
            Add(buttons[64], 10, 7);
            Add(buttons[65], 11, 7);
            Add(buttons[66], 12, 7);
            Add(buttons[67], 13, 7);
            Add(buttons[68], 14, 7);
            Add(buttons[69], 15, 7);
            Add(buttons[70], 16, 7);
            Add(buttons[71], 17, 7);

            Add(buttons[90], 4, 8);
            Add(buttons[91], 5, 8);
            Add(buttons[92], 6, 8);
            Add(buttons[93], 7, 8);
            Add(buttons[94], 8, 8);
            Add(buttons[95], 9, 8);
            Add(buttons[96], 10, 8);
            Add(buttons[97], 11, 8);
            Add(buttons[98], 12, 8);
            Add(buttons[99], 13, 8);
            Add(buttons[100], 14, 8);
            Add(buttons[101], 15, 8);
            Add(buttons[102], 16, 8);
            Add(buttons[103], 17, 8);

            Add(buttons[57], 3, 7);
            Add(buttons[89], 3, 8);

            // Elements 104 to 112 fill columns 3 to 11 of row 6; the order of these calls does not
            // change the layout because each cell is set explicitly.
            Add(buttons[104], 3, 6);
            Add(buttons[107], 6, 6);
            Add(buttons[105], 4, 6);
            Add(buttons[106], 5, 6);
            Add(buttons[108], 7, 6);
            Add(buttons[109], 8, 6);
            Add(buttons[110], 9, 6);
            Add(buttons[111], 10, 6);
            Add(buttons[112], 11, 6);

        }

        /// <summary>
        /// Sets the Grid column and row attached properties before inserting the button into Grid1.
        /// </summary>
        private void Add(Button button, int col, int row)
        {
            Grid.SetColumn(button, col);
            Grid.SetRow(button, row);
            Grid1.Children.Add(button);
        }

        /// <summary>
        /// Skips isotopic-label entries; a second entry with the same Z would make Add throw.
        /// </summary>
        private static Dictionary<int, ChemElement> CreateElemList()
        {
            var result = new Dictionary<int, ChemElement>();
            foreach (var element in ChemElements.Elements)
            {
                if (element.IsIsotopicLabel) continue;
                result.Add(element.Z, element);
            }
            return result;
        }

        private Button CreateButton(ChemElement element)
        {
            // TabIndex is set to Z so keyboard focus moves in atomic-number order, whatever order
            // the buttons are added to the grid.
            var result = new Button
            {
                Background = GetColor(element.Type),
                TabIndex = element.Z,
                Content = element.Symbol
            };
            // The handler captures its own button. It recolours the main cell on every click, but
            // fills in name, number and symbol and calls Act only when Act is set and the button
            // is in b2E.
            result.Click += delegate
            {
                MainCell.Background = result.Background;
                if (Act != null)
                {
                    if (b2E.ContainsKey(result))
                    {
                        var chemElement = b2E[result];
                        MainCell.Name1 = chemElement.Name;
                        MainCell.Z = chemElement.Z;
                        MainCell.Symbol = chemElement.Symbol;
                        Act(chemElement);
                    }
                }
            };
            return result;
        }

        /// <summary>
        /// Maps an element type to its display brush and is static so other code can reuse the same
        /// colours. A type with no case here throws, so a new enum value needs a matching case.
        /// </summary>
        public static Brush GetColor(ChemElementType type)
        {
            switch (type)
            {
                case ChemElementType.ActiniodesMetal:
                    return Brushes.OrangeRed;
                case ChemElementType.AlcaliMetal:
                    return Brushes.Pink;
                case ChemElementType.AlcaliMetalEasth:
                    return Brushes.Orchid;
                case ChemElementType.LanthanoidesMetal:
                    return Brushes.DarkOrange;
                case ChemElementType.OtherMetal:
                    return Brushes.Yellow;
                case ChemElementType.Halogen:
                    return Brushes.LawnGreen;
                case ChemElementType.OtherNonMetal:
                    return Brushes.AntiqueWhite;
                case ChemElementType.Poormetal:
                    return Brushes.LightSkyBlue;
                case ChemElementType.Transitionmetal:
                    return Brushes.SpringGreen;
                case ChemElementType.RareGases:
                    return Brushes.LightCyan;
                default:
                    throw new Exception("Never get here.");
            }
        }
    }
}
