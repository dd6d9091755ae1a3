/*
 * Names five version kinds, numbered 0 to 4 in declaration order.
 */
namespace Utils
{
    public enum VersionType
    {
        Release,
        StandardBuild,
        LIMITED,
        LEADING_EDGE,
        Free
    }
}
