/*
 * Declares what a workflow model must supply to the main window: flags for which parts apply, the
 * job list for a run, reading and writing a parameter file, moving parameters between model and
 * GUI, validation, file dialog details, tools entries and viewer panels. The viewer factory
 * methods return, through out parameters, the callbacks and extra controls the window uses
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using BaseLib.Param;
using BaseLib.Util;
using MsLib.Util;
using ObdaLio.Common;
using ObdaLio.Viewer;

namespace ObdaLio.Basic
{
    /// <summary>
    /// The workflow behind the main window: its parameters, its jobs and its viewer parts.
    /// </summary>
    public interface IWorkflowModel
    {
        BasicParams BasicParams { get; }
        MsDataType DataType { get; }
        bool HasPeptideMasses { get; }
        bool HasSmallMoleculeMasses { get; }
        bool HasAndromedaConfig { get; }
        bool HasQc { get; }
        bool HasViewer { get; }
        List<WorkDispatcher> GetAllJobs(int nThreads, string mqparFile);
        Parameters GetGlobalParameters();
        Parameters GetGroupParameters();
        BasicGroupParams GetGroupParams(Parameters parameters);
        void SetGroupParams(BasicGroupParams[] groupParams);
        void SetParametersInGui(Parameters param);
        void SetGroupParamsInGui(int groupIndex, Parameters parameters);
        void UpdateParameters(Parameters param);
        void InitParameters();
        void ReadParameterFile(string mqparFile);
        void WriteParameterFile(string mqparFile);
        bool ValidateParams();
        /// <summary>
        /// errMsg is passed by reference so that a failing check can set a message alongside the
        /// returned result.
        /// </summary>
        bool ValidSuffix(IEnumerable<string> suffixes, ref string errMsg);
        string GetFileDialogFilter();
        string GetNameExtension();
        BitmapSource GetIcon();
        string[] GetToolsHeaders();
        Action[] GetToolsActions();
        HeatMapData CreateHeatMapData();
        System.Windows.UIElement CreateMs2Viewer(ViewerControl viewerControl, out Action invalidateMs2Data,
            out Action<string, bool> exportSpectrumImage, out object[] ms2ViewerButtons);
        System.Windows.UIElement CreateRightSide(ViewerControl viewerControl, out Action<string> loadCombinedFolder,
            out Action clearTables, out System.Windows.UIElement lowerPanel);
    }
}
