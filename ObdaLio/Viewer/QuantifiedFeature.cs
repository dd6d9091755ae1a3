using ObdaLio.Data;
using ObdaLio.Features;
using ObdaLio.Basic;
using System.Runtime.CompilerServices;
using ObdaLio.Masses;
using ObdaLio.Lfq;

namespace ObdaLio.Viewer
{
}
