/*
 * Abstract base type whose only requirement is that subclasses implement Dispose.
 */
using System;
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Search;
using BaseLib.Util;

namespace MsLib.Search {
    public abstract class MassListKey : IDisposable {
        public abstract void Dispose();
    }

}
