// Stand-in for WPF's PresentationCore under Mono (see PresentationCore.csproj): the type that
// parameter members are declared with, never instantiated by the pipeline.
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    public class UIElement
    {
    }
}

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }
}
