namespace ObdaLio.Viewer.Msms
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using BaseLib.Query;

    /// <summary>
    ///     Interaction logic for PeptideControl.xaml
    /// </summary>
    public partial class PeptideControl : UserControl
    {
        /// <summary>
        ///     The <code>PeptidePlot</code> object in this control.
        /// </summary>
        internal readonly PeptidePlot peptidePlot;

        /// <summary>
        ///     The <code>CellWidth</code> property backend.
        /// </summary>
        private int cellWidth;

        /// <summary>
        ///     Initializes a new instance of the <see cref="PeptideControl" /> class.
        /// </summary>
        public PeptideControl()
        {
            // MainPanel is created by InitializeComponent, so this call must precede any use of
            // it.
            InitializeComponent();

            // This is the starting width used until the Size dialog changes it.
            CellWidth = 28;

            peptidePlot = new PeptidePlot {PeptideControl = this};
            MainPanel.Child = peptidePlot;
        }

        /// <summary>
        ///     Gets or sets the width of a single cell in the peptide plot.
        /// </summary>
        /// <value>The width of a single cell in the peptide plot.</value>
        public int CellWidth
        {
            get { return cellWidth; }
            // Setting the width does not redraw the plot; callers must invalidate it themselves.
            set { cellWidth = value; }
        }

        /// <summary>
        ///     Handles the Click event of the SizeButton control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs" /> instance containing the event data.</param>
        private void SizeButton_OnClick(object sender, RoutedEventArgs e)
        {
            var queryWindow = new IntQueryWindow(CellWidth, 6, 60);
            // Only a confirmed dialog changes the width. A false or null result leaves it as it
            // was.
            if (queryWindow.ShowDialog() == true)
            {
                CellWidth = queryWindow.Value;
            }
            // Runs even when the dialog is cancelled. Passing true also invalidates the plot's
            // child controls.
            peptidePlot.Invalidate(true);
        }

        /// <summary>
        ///     Initializes the peptide plot with the specified data.
        /// </summary>
        /// <param name="spectrumInfo">The spectrum info.</param>
        /// <param name="annotations">The annotations.</param>
        internal void SetData(
            SpectrumInfo spectrumInfo,
            List<Annotation> annotations)
        {
            peptidePlot.SetData(spectrumInfo, annotations);
        }

        /// <summary>
        ///     Puts the peptide plot back into the main panel.
        /// </summary>
        public void ReturnPeptidePlot()
        {
            // Reattaches the same plot instance built in the constructor, so its data is kept.
            MainPanel.Child = peptidePlot;
        }
    }
}
