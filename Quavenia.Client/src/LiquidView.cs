/*
 * Paints liquid cells as 16-pixel tiles around a camera position, reading each cell's byte through
 * a lookup function supplied to Present. Nothing is drawn until Present has stored the lookup and
 * camera and requested a redraw, while _Process only advances the clock that animates the surface
 * ripples.
 */
using System;
using Godot;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client
{
    public partial class LiquidView : Node2D
    {
        private System.Func<long, long, byte> _cellAt;
        private double _cameraX;
        private float _cameraY;
        private double _clock;
        private static readonly Color Water = new(0.24f, 0.46f, 0.78f, 0.62f);
        private static readonly Color WaterSurface = new(0.62f, 0.8f, 0.95f, 0.8f);
        private static readonly Color Lava = new(0.93f, 0.42f, 0.12f, 0.95f);
        private static readonly Color LavaSurface = new(1f, 0.8f, 0.35f, 1f);
        public void Present(System.Func<long, long, byte> cellAt, FixedVector2 position)
        {
            _cellAt = cellAt;
            // Camera X is converted from micro-pixels to pixels, and Y comes from the world
            // projection.
            _cameraX = position.XMicroPixels / 1_000_000d;
            _cameraY = WorldProjection.CameraVerticalOffset(position);
            QueueRedraw();
        }
        public override void _Process(double delta)
        {
            _clock += delta;
        }

        public override void _Draw()
        {
            if (_cellAt is null)
            {
                return;
            }
            long centerX = (long)Math.Floor(_cameraX / 16.0);
            // This is the first row whose tiles reach the top of the view, plus one extra row for
            // partial tiles. From it, 26 rows and the 45 columns around centerX are scanned.
            long topY = (long)Math.Floor(-(300f - _cameraY) / 16f) - 1;
            for (long y = topY; y < topY + 26; y++)
            {
                for (long x = centerX - 22; x <= centerX + 22; x++)
                {
                    byte cell = _cellAt(x, y);
                    int amount = LiquidCell.Amount(cell);
                    if (amount is 0) continue;
                    bool lava = LiquidCell.Kind(cell) is LiquidKind.Lava;
                    // Each unit of amount fills 2 pixels, so an amount of 4 gives 8 pixels. A
                    // liquid cell directly above forces full height, so a column reads as one body
                    // of liquid.
                    int height = amount * 16 / 8;
                    if (LiquidCell.Amount(_cellAt(x, y - 1)) > 0) height = 16;
                    Vector2 origin = new(Mathf.Round(320 + (float)(x * 16.0 - _cameraX)), Mathf.Round(300 + (float)(y * 16.0) - _cameraY));
                    DrawRect(new Rect2(origin + new Vector2(0, 16 - height), new Vector2(16, height)), lava ? Lava : Water);
                    // The surface line appears only where the cell above is empty. It wobbles up
                    // to half a pixel, with the phase shifted 0.7 radian per column.
                    if (height < 16 || LiquidCell.Amount(_cellAt(x, y - 1)) == 0)
                    {
                        float wave = (float)Math.Sin(_clock * 3 + x * 0.7) * 0.5f;
                        DrawRect(new Rect2(origin + new Vector2(0, 16 - height + wave), new Vector2(16, 1)),
                            lava ? LavaSurface : WaterSurface);
                    }
                }
            }
        }
    }
}
