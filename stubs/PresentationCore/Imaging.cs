// Stand-in for WPF's PresentationCore under Mono (see PresentationCore.csproj): types that
// signatures of classes the pipeline loads are declared with, never instantiated there.
namespace System.Windows.Media.Imaging
{
    public class BitmapSource
    {
    }
}
