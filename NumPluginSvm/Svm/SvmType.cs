/*
 * The only formulation offered: epsilon-insensitive support vector regression.
 */
namespace NumPluginSvm.Svm
{
    public enum SvmType
    {
        EPSILON_SVR
    }
}
