/*
 * A hashable key built from a sequence, a variable-modification state, three flags, an array of
 * characters and an ETD series type. Equality compares all seven fields, using
 * ArrayUtils.EqualArrays for the array. The hash is computed on first request and cached. Dispose
 * clears the sequence, the array and the cached hash and disposes the modification state, so a
 * disposed key no longer hashes or compares as before.
 */
using MsLib.Data;
using MsLib.Data.Peptide;
using MsLib.Fragment;
using MsLib.Search;
using BaseLib.Util;

namespace MsLib.Search {
    internal class MassListKeyEtd : MassListKey {
        string sequence;
        readonly PeptideModificationState varMods;
        readonly bool higherCharges;
        readonly bool neutralLoss;
        readonly bool secondLoss;
        char[] fixedMassesAas;
        readonly EtdSeriesType type;

        /// <summary>
        /// A value of 0 means the hash has not been computed yet, so a key whose computed hash is
        /// really 0 recomputes it on every call.
        /// </summary>
        int hash;


        internal MassListKeyEtd(
             string sequence, PeptideModificationState varMods,
             bool higherCharges, bool neutralLoss, bool secondLoss,
             char[] fixedMassesAas, EtdSeriesType type
            ) {
            this.sequence = sequence;
            this.varMods = varMods;
            this.higherCharges = higherCharges;
            this.neutralLoss = neutralLoss;
            this.secondLoss = secondLoss;
            this.fixedMassesAas = fixedMassesAas;
            this.type = type;
        }

        public override bool Equals(object obj) {
            if(ReferenceEquals(null, obj)) return false;
            if(ReferenceEquals(this, obj)) return true;
            // The exact-type test means an instance of any subclass never equals this key, even
            // when every field matches.
            return obj.GetType() == typeof(MassListKeyEtd) && Equals((MassListKeyEtd)obj);
        }

        public override void Dispose() {
            hash = 0;
            sequence = null;
            fixedMassesAas = null;
            // The key disposes the modification state it was given, so callers must not use that
            // state after disposing the key.
            if(varMods != null) varMods.Dispose();
        }

        internal bool Equals(MassListKeyEtd other) {
            if(ReferenceEquals(null, other)) return false;
            if(ReferenceEquals(this, other)) return true;
            return
                    Equals(other.sequence, sequence) &&
                    Equals(other.varMods, varMods) &&
                    other.higherCharges == higherCharges &&
                    other.neutralLoss == neutralLoss &&
                    other.secondLoss == secondLoss &&
                    other.type == type &&
                   ArrayUtils.EqualArrays(other.fixedMassesAas, fixedMassesAas);
        }

        public override int GetHashCode() {
            if(hash == 0) {
                int v = sequence != null ? sequence.GetHashCode() : 0;
                // Multiply by 397, then XOR, folds each field into the running value in order;
                // with a sequence hash of 1 and null varMods, v becomes 397 ^ 0 = 397.
                v = (v * 397) ^ (varMods != null ? varMods.GetHashCode() : 0);
                v = (v * 397) ^ higherCharges.GetHashCode();
                v = (v * 397) ^ neutralLoss.GetHashCode();
                v = (v * 397) ^ secondLoss.GetHashCode();
                v = (v * 397) ^ (int)type;
                if(fixedMassesAas != null) {
                    foreach(var a in fixedMassesAas) {
                        // Characters are folded in array order, so the same letters in a different
                        // order usually produce a different hash.
                        v = (v * 397) ^ a.GetHashCode();
                    }
                }
                hash = v;
            }
            return hash;
        }
    }
}
