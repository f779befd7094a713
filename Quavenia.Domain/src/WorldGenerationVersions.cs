/*
 * Numbers the world generator versions; 2 through 4 are supported, and 2 and 3 form one family.
 */
namespace Quavenia.Domain;

public static class WorldGenerationVersions
{
    public const int Small = 2;
    public const int Medium = 3;
    public const int Hub = 4;

    public static bool IsSupported(int version) => version is >= Small and <= Hub;
    public static bool IsV2Family(int version) => version is Small or Medium;
}
