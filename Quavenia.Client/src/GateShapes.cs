using System;
using System.Collections.Generic;
using Godot;

namespace Quavenia.Client;

/// <summary>
/// The gateway silhouettes, one per realm shape name (round, arch, pointed, square, spire, diamond), as polygons standing on
/// <c>baseY</c>, centred on <c>x</c>, <c>halfWidth</c> either side and <c>height</c> tall. An unknown name draws the square.
/// </summary>
public static class GateShapes
{
    public static Vector2[] At(string shape, float x, float baseY, float halfWidth, float height)
    {
        var top = baseY - height;
        return shape switch
        {
            // A moon gate: an ellipse resting on the ground.
            "round" => Arc(x, baseY - height / 2, halfWidth, height / 2, 0, 360, 24),
            // Straight sides under a half circle.
            "arch" => [new(x - halfWidth, baseY), .. Arc(x, top + halfWidth, halfWidth, halfWidth, 180, 360, 12), new(x + halfWidth, baseY)],
            // Straight sides under a point, a third of the height.
            "pointed" => [new(x - halfWidth, baseY), new(x - halfWidth, top + height / 3), new(x, top), new(x + halfWidth, top + height / 3), new(x + halfWidth, baseY)],
            // A narrow tower under a tall point.
            "spire" => [new(x - halfWidth, baseY), new(x - halfWidth * 0.6f, top + height / 2), new(x, top), new(x + halfWidth * 0.6f, top + height / 2), new(x + halfWidth, baseY)],
            "diamond" => [new(x, baseY), new(x - halfWidth, baseY - height / 2), new(x, top), new(x + halfWidth, baseY - height / 2)],
            _ => [new(x - halfWidth, baseY), new(x - halfWidth, top), new(x + halfWidth, top), new(x + halfWidth, baseY)],
        };
    }

    // Points along an ellipse from one angle to another, in degrees, screen y pointing down.
    private static Vector2[] Arc(float cx, float cy, float rx, float ry, float from, float to, int steps)
    {
        var points = new List<Vector2>();
        for (var i = 0; i <= steps; i++)
        {
            if (to - from >= 360 && i == steps) break;
            var angle = Mathf.DegToRad(from + (to - from) * i / steps);
            points.Add(new Vector2(cx + rx * MathF.Cos(angle), cy + ry * MathF.Sin(angle)));
        }
        return points.ToArray();
    }
}
