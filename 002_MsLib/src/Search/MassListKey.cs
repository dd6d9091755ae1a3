using System;
using MsLib.BasicClasses;
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Math.Statistic;
using MsLib.Search;
using MsLib.Sequest;
using MsLib.Spectra;
using MsLib.Spectra.Features;
using MsLib.Spectra.MassLists;
using BaseLib.Util;

namespace MsLib.Search {
    /// <summary>
    /// Base for keys used to look up cached fragment mass lists; every key must release what it
    /// holds through Dispose.
    /// </summary>
    public abstract class MassListKey : IDisposable {
        public abstract void Dispose();
    }

}
