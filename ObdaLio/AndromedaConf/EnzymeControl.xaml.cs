/*
 * Lets the user pick ordered pairs of letters from aminoAcids on a 20 by 20 grid of buttons. Each
 * button's selection state exists only as its background brush: pink for selected, powder blue for
 * not. The Value getter scans the grid for the pink brush and returns two-letter strings, row
 * letter first. The setter clears the grid and then marks each given pair. Init builds the grid
 * layout and wires a toggle on every cell, plus row, column and clear-all buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BaseLib.Util;


namespace ObdaLio.AndromedaConf
{
    /// <summary>
    /// Interaction logic for EnzymeControl.xaml
    /// </summary>
    public partial class EnzymeControl : UserControl
    {
        /// <summary>
        /// A letter's position in this string is its row and column index; 20 letters give 400 pair
        /// buttons.
        /// </summary>
        private const string aminoAcids = "ARNDCEQGHILKMFPSTWYV";
        private static readonly Brush falseColor = Brushes.PowderBlue;
        private static readonly Brush trueColor = Brushes.Pink;
        /// <summary>
        /// Maps a letter to its index, 'D' to 3 for example. A repeated letter would make
        /// Dictionary.Add throw during static initialization.
        /// </summary>
        private static readonly Dictionary<char, int> indexOf = CreateMap(aminoAcids);
        /// <summary>
        /// pairButtons[i, j] stands for the pair whose first letter is aminoAcids[i] and second is
        /// aminoAcids[j].
        /// </summary>
        private Button[,] pairButtons;

        private static Dictionary<char, int> CreateMap(string aas) {
            var ind = new Dictionary<char, int>();
            for (int i = 0; i < aas.Length; i++) {
                ind.Add(aas[i], i);
            }
            return ind;
        }

        public EnzymeControl()
        {
            InitializeComponent();
            Init();
        }

        public string[] Value
        {
            get
            {
                var l = new List<string>();
                for (int i = 0; i < aminoAcids.Length; i++)
                {
                    for (int j = 0; j < aminoAcids.Length; j++)
                    {
                        // Selection is detected by comparing with the trueColor brush, so any
                        // other background counts as unselected.
                        if (pairButtons[i, j].Background.Equals(trueColor))
                        {
                            // Row 0 and column 3 give "AD".
                            l.Add(aminoAcids[i] + "" + aminoAcids[j]);
                        }
                    }
                }
                return l.ToArray();
            }
            set
            {
                for (int i = 0; i < aminoAcids.Length; i++) {
                    for (int j = 0; j < aminoAcids.Length; j++) {
                        pairButtons[i, j].Background = falseColor;
                    }
                }
                // Each string needs at least two characters, both letters from aminoAcids. An
                // unknown letter makes the indexOf lookup throw KeyNotFoundException, characters
                // after the second are ignored, and duplicates just mark the same cell twice.
                foreach (string vs in value)
                {
                    int i = indexOf[vs[0]];
                    int j = indexOf[vs[1]];
                    pairButtons[i, j].Background = trueColor;
                }
            }
        }

        private void Init()
        {
            // Columns 0 and 1 hold the per-row + and - buttons, column 2 is a 3-pixel gap, and the
            // 20 cell columns follow, so cell column j sits at j + 3; rows are laid out the same
            // way.
            Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Pixel) });
            foreach (char a in aminoAcids)
            {
                Grid1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5, GridUnitType.Star) });
            }
            Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
            Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
            Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Pixel) });
            foreach (char a in aminoAcids)
            {
                Grid1.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
            }

            pairButtons = new Button[aminoAcids.Length, aminoAcids.Length];
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                for (int j = 0; j < aminoAcids.Length; j++)
                {
                    // Cell labels join the two letters with a dot, such as "A.D".
                    pairButtons[i, j] = GetNewButton(aminoAcids[i] + "." + aminoAcids[j]);
                    Grid.SetRow(pairButtons[i, j], i + 3);
                    Grid.SetColumn(pairButtons[i, j], j + 3);
                    Grid1.Children.Add(pairButtons[i,j]);
                    // C# for-loop variables are shared across iterations. Without these copies,
                    // every handler would see the final value 20 and index outside the array.
                    int i1 = i;
                    int j1 = j;
                    pairButtons[i, j].Click += (sender, e) => Toggle(pairButtons[i1, j1]);
                }
            }
            // The clear-all button sits at row 1, column 1, where the minus row and the minus
            // column meet.
            Button allMinusButton = GetNewButton("-");
            Grid.SetRow(allMinusButton, 1);
            Grid.SetColumn(allMinusButton, 1);
            Grid1.Children.Add(allMinusButton);
            allMinusButton.Click += (sender, e) => SetAll(falseColor);
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                // Row i's + and - buttons go in columns 0 and 1, and column i's in rows 0 and 1. +
                // selects every pair in that row or column, and - clears them.
                Button rowPlusButton = GetNewButton(aminoAcids[i] + "+");
                Grid.SetRow(rowPlusButton, i + 3);
                Grid.SetColumn(rowPlusButton, 0);
                Grid1.Children.Add(rowPlusButton);
                int i1 = i;
                rowPlusButton.Click += (sender, e) => SetRow(i1, trueColor);
                Button rowMinusButton = GetNewButton(aminoAcids[i] + "-");
                Grid.SetRow(rowMinusButton, i + 3);
                Grid.SetColumn(rowMinusButton, 1);
                Grid1.Children.Add(rowMinusButton);
                rowMinusButton.Click += (sender, e) => SetRow(i1, falseColor);
                Button columnPlusButton = GetNewButton(aminoAcids[i] + "+");
                Grid.SetRow(columnPlusButton, 0);
                Grid.SetColumn(columnPlusButton, i + 3);
                Grid1.Children.Add(columnPlusButton);
                columnPlusButton.Click += (sender, e) => SetColumn(i1, trueColor);
                Button columnMinusButton = GetNewButton(aminoAcids[i] + "-");
                Grid.SetRow(columnMinusButton, 1);
                Grid.SetColumn(columnMinusButton, i + 3);
                Grid1.Children.Add(columnMinusButton);
                columnMinusButton.Click += (sender, e) => SetColumn(i1, falseColor);
            }
        }

        private void SetAll(Brush c)
        {
            for (int i = 0; i < aminoAcids.Length; i++)
            {
                for (int j = 0; j < aminoAcids.Length; j++)
                {
                    pairButtons[i, j].Background = c;
                }
            }
        }

        private void SetRow(int i, Brush c)
        {
            for (int j = 0; j < aminoAcids.Length; j++)
            {
                pairButtons[i, j].Background = c;
            }
        }

        /// <summary>
        /// Here i is the column index, and the loop variable j walks down the rows.
        /// </summary>
        private void SetColumn(int i, Brush c)
        {
            for (int j = 0; j < aminoAcids.Length; j++)
            {
                pairButtons[j, i].Background = c;
            }
        }

        /// <summary>
        /// Only a powder-blue button turns pink; any other background, pink included, becomes
        /// powder blue.
        /// </summary>
        private static void Toggle(Control button)
        {
            if (button.Background.Equals(falseColor))
            {
                button.Background = trueColor;
            }
            else
            {
                button.Background = falseColor;
            }
        }

        /// <summary>
        /// Buttons use a 7-point font to fit the dense grid and are not focusable, so clicking them
        /// does not take keyboard focus.
        /// </summary>
        private static Button GetNewButton(string text)
        {
            Button Button = new Button()
            {
                Content = text,
                FontSize = 7,
                Focusable = false
            };
            return Button;
        }


    }
}
