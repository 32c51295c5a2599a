/*
 * Holds the build number as a compile-time constant.
 */
namespace IRCapture;

internal static class BuildInfo
{
    public const int Number = 12;
}
