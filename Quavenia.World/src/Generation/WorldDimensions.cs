/*
 * Holds the fixed horizontal bounds, vertical bounds and depth-band rows for each finite generator
 * version, as three static presets. ForVersion maps a version constant to its preset and throws
 * for any other number; IsSupportedVersion accepts exactly those same three constants, so callers
 * can test a version before asking for its dimensions.
 */
namespace Quavenia.World.Generation;

public sealed record WorldDimensions(
    long MinX, long MaxX, long SkyY, long BottomY,
    int DeepCavernsY, int UnderdeepY, int BedrockY)
{
    public const int SmallGeneratorVersion = 2;
    public const int MediumGeneratorVersion = 3;
    public const int HubGeneratorVersion = 4;

    public static WorldDimensions Small { get; } = new(
        MinX: -2100, MaxX: 2099,
        SkyY: -300, BottomY: 899,
        DeepCavernsY: 380, UnderdeepY: 780, BedrockY: 880);

    public static WorldDimensions Medium { get; } = new(
        MinX: -3200, MaxX: 3199,
        SkyY: -300, BottomY: 1499,
        DeepCavernsY: 600, UnderdeepY: 1300, BedrockY: 1480);

    public static WorldDimensions Hub { get; } = new(
        MinX: -120, MaxX: 119,
        SkyY: -100, BottomY: 30,
        DeepCavernsY: 20, UnderdeepY: 25, BedrockY: 13);

    /// <summary>
    /// Both bounds are inclusive, hence the +1: Small gives 2099 - (-2100) + 1 = 4200 columns.
    /// </summary>
    public long Width => MaxX - MinX + 1;
    /// <summary>
    /// Small gives 899 - (-300) + 1 = 1200 rows.
    /// </summary>
    public long Height => BottomY - SkyY + 1;

    public static bool IsSupportedVersion(int generatorVersion) =>
        generatorVersion is SmallGeneratorVersion or MediumGeneratorVersion or HubGeneratorVersion;

    public static WorldDimensions ForVersion(int generatorVersion) => generatorVersion switch
    {
        SmallGeneratorVersion => Small,
        MediumGeneratorVersion => Medium,
        HubGeneratorVersion => Hub,
        _ => throw new ArgumentOutOfRangeException(nameof(generatorVersion), $"Generator version {generatorVersion} has no finite dimensions."),
    };
}
