/*
 * Holds the four integer codes read from one AcquisitionKeys row, which the Bruker reader uses to
 * set each spectrum's polarity and MS level.
 */
#region

using System.Collections.Concurrent;
using System.Data.SQLite;
using BaseLib.Util;
using MsLib.Analyzer;
using MsLib.Filenames;
using MsLib.Fragment;
using MsLib.Instrument;
using MsLib.Raw;

#endregion

namespace PluginRawBruker2
{
    internal class AcquisitionKeys
    {
        internal int polarity;
        internal int scanMode;
        internal int acquisitionMode;
        internal int msLevel;
    };
}
