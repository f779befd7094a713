namespace Quavenia.Simulation.Group;

/// <summary>
/// Carries smash attack settings.
/// </summary>
/// <param name="TelegraphTicks">Telegraph ticks.</param>
/// <param name="ActiveTicks">Active ticks.</param>
/// <param name="RecoverTicks">Recovery ticks.</param>
/// <param name="Damage">Damage dealt.</param>
/// <param name="RadiusPixels">Contact radius in pixels.</param>
public sealed record SmashSettings(int TelegraphTicks, int ActiveTicks, int RecoverTicks, int Damage, int RadiusPixels);

/// <summary>
/// Carries shockwave attack settings.
/// </summary>
/// <param name="TelegraphTicks">Telegraph ticks.</param>
/// <param name="ActiveTicks">Active ticks.</param>
/// <param name="RecoverTicks">Recovery ticks.</param>
/// <param name="Damage">Damage dealt.</param>
/// <param name="RadiusPixels">Wavefront radius in pixels.</param>
/// <param name="BandPixels">Band thickness in pixels.</param>
public sealed record ShockwaveSettings(int TelegraphTicks, int ActiveTicks, int RecoverTicks, int Damage, int RadiusPixels, int BandPixels);

/// <summary>
/// Carries sweep attack settings.
/// </summary>
/// <param name="TelegraphTicks">Telegraph ticks.</param>
/// <param name="ActiveTicks">Active ticks.</param>
/// <param name="RecoverTicks">Recovery ticks.</param>
/// <param name="Damage">Damage dealt.</param>
/// <param name="ReachPixels">Forward reach in pixels.</param>
/// <param name="HalfHeightPixels">Vertical half-height in pixels.</param>
public sealed record SweepSettings(
    int TelegraphTicks,
    int ActiveTicks,
    int RecoverTicks,
    int Damage,
    int ReachPixels,
    int HalfHeightPixels);

/// <summary>
/// Carries complete guardian configuration.
/// </summary>
/// <param name="Health">Starting health.</param>
/// <param name="OpeningDelayTicks">Delay until combat begins.</param>
/// <param name="Smash">Smash settings.</param>
/// <param name="Shockwave">Shockwave settings.</param>
/// <param name="Sweep">Sweep settings.</param>
/// <param name="ExposeTicks">Exposure duration ticks.</param>
/// <param name="ExposeDamagePercent">Damage increase as percentage during exposure.</param>
public sealed record GuardianSettings(
    int Health,
    int OpeningDelayTicks,
    SmashSettings Smash,
    ShockwaveSettings Shockwave,
    SweepSettings Sweep,
    int ExposeTicks,
    int ExposeDamagePercent);
