// Stand-in for WPF's PresentationFramework under Mono (see PresentationFramework.csproj): the
// class Mono resolves when it loads WorkflowModel.CreateMs2Viewer, never instantiated there.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Controls
{
    public class UserControl
    {
    }
}
