/*
 * Stores a peptide index and its mass as a fixed 16-byte binary record: Write emits the 8-byte
 * index and then the 8-byte double, and Read consumes them in that order. Read returns null when
 * the stream ends before a full record, so callers can loop until null.
 */
namespace MsLib.Data.ModPep {
	using System.IO;

	using BaseLib.Mol;
	using BaseLib.Util;

	using MsLib.Search;

	using BaseLib.Num;

	using MsLib.Data.Peptide;
	using MsLib.Fragment;
	using System.IO.MemoryMappedFiles;

	public class DatabaseModifiedPeptide {
		public long peptideIndex;
		public double mass;

		private DatabaseModifiedPeptide() {
		}
		public DatabaseModifiedPeptide(long peptideIndex, double mass) {
			this.peptideIndex = peptideIndex;
			this.mass = mass;
		}

		public static DatabaseModifiedPeptide Read(BinaryReader reader) {
			try {
				DatabaseModifiedPeptide dmp = new DatabaseModifiedPeptide();
				dmp.peptideIndex = reader.ReadInt64();
				dmp.mass = reader.ReadDouble();
				return dmp;
			} catch (EndOfStreamException) {
				return null;
			}
		}

		public void Write(BinaryWriter writer) {
			writer.Write(peptideIndex);
			writer.Write(mass);
		}
	}
}
