using Godot;
using Quavenia.Simulation;

namespace Quavenia.Client;

/// <summary>The placement ghost's layer of the world view. It keeps the camera it draws under, as its sibling views do, so a
/// ghost drawn on it stands on the same tiles as the terrain.</summary>
public partial class GhostView : Node2D
{
    private double _cameraX;
    private float _cameraY;

    public void Follow(FixedVector2 position)
    {
        _cameraX = position.XMicroPixels / 1_000_000.0;
        _cameraY = WorldProjection.CameraVerticalOffset(position);
        QueueRedraw();
    }
}
