/*
 * Two targeting modes for real-time work: None or Sequenced.
 */
using System.Windows.Forms;
using ObdaLio.Data;

namespace ObdaLio.Realtime
{
	public enum RealTimeTargetingMode { None, Sequenced };
}
