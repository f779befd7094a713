/*
 * Converts screen pixels in a 640x360 logical view to world tiles, using player positions held in
 * millionths of a pixel. ScreenToTile uses the camera's vertical offset, so a picked tile tracks
 * the player's height.
 */
using Godot;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

// Tile size is 16 px.
internal static class WorldProjection
{
    public const float LogicalWidth = 640f;
    public const float LogicalHeight = 360f;
    public const float GroundScreenY = 300f;

    /// <summary>
    /// Player Y in pixels, shifted by 14 minus 32 and rounded; 100,000,000 micro-pixels gives 82.
    /// </summary>
    public static float CameraVerticalOffset(FixedVector2 playerPosition) =>
        (float)System.Math.Round(
            playerPosition.YMicroPixels / 1_000_000.0 + 14.0 - 32.0);

    public static WorldTileCoordinate ScreenToTile(Vector2 screenPosition, FixedVector2 playerPosition)
    {
        var playerPixelX = (decimal)playerPosition.XMicroPixels / 1_000_000;
        // 320 is half of LogicalWidth, so the screen's centre column sits at the player's X.
        var left = playerPixelX + (decimal)screenPosition.X - 320m;
        var top = (decimal)screenPosition.Y - (decimal)GroundScreenY + (decimal)CameraVerticalOffset(playerPosition);
        // Floor rather than truncation puts -0.5 tiles into tile -1.
        var tileX = decimal.Floor(left / 16m);
        var tileY = decimal.Floor(top / 16m);
        // Tiles outside the long range are rejected before the cast.
        if (tileX is < long.MinValue or > long.MaxValue || tileY is < long.MinValue or > long.MaxValue)
        {
            throw new System.ArgumentOutOfRangeException(nameof(screenPosition));
        }

        return new WorldTileCoordinate((long)tileX, (long)tileY);
    }
}
