using Godot;
using Quavenia.Domain;
using Quavenia.Simulation;
using Quavenia.World;

namespace Quavenia.Client;

/// <summary>One side of a passage between regions.
/// <para>This marks where the world continues.</para></summary>
public partial class PassageView : Node2D
{
 /// <summary>Realm definitions, which give each gateway its shape and colour.</summary>
 private static readonly Domain.RealmCatalog Realms = Domain.RealmCatalog.LoadDefault();

 private WorldScope? _scope;
 private double _cameraX;
 private float _cameraY;
 private float _time;

 public void Present(WorldScope scope, FixedVector2 position)
 {
 _scope = scope;
 // Micro-pixels to pixels: 2_500_000 micro-pixels is 2.5 px. Kept as a double so distant positions
 // keep sub-pixel precision before the subtraction in _Draw.
 _cameraX = position.XMicroPixels / 1_000_000.0;
 _cameraY = WorldProjection.CameraVerticalOffset(position);
 QueueRedraw();
 }

 public override void _Process(double delta)
 {
 _time += (float)delta;
 // The flicker is the whole point of a passage, so there's nothing to gain
 // from turning the draw off between refreshes.
 if (_scope is not null)
 QueueRedraw();
 }

 public override void _Draw()
 {
 if (_scope is null) return;

 var font = ThemeDB.FallbackFont;
 foreach (var passage in RegionPassageCatalog.Default.In(_scope.RegionId))
 {
 // A new generator is built for every passage in every redraw, so SurfaceY runs once per frame per
 // passage.
 var groundY = new WorldGenerator(_scope).SurfaceY(passage.TileX) * 16L;
 // Tiles are 16 px, so +8 puts the passage at the tile's centre, and +320 puts the camera at the
 // middle of a 640-wide view. Tile 100 with the camera at 1600 lands at x = 328.
 var x = (float)(passage.TileX * 16L + 8L - _cameraX + 320d);
 var baseY = groundY + 300f - _cameraY;
 // Passages more than 80 px beyond either edge are skipped, since the widest gate (24 either side)
 // and its label can't reach the view from there.
 if (x < -80 || x > 720) continue;

 DrawCrossing(font, x, baseY, passage.Destination, passage.Label, _time);
 }
 }

 /// <summary>A gate shaped and coloured by the realm it leads into, or a beacon
 /// where the destination has no realm.</summary>
 private void DrawCrossing(Font font, float x, float baseY, string destination, string label, float time)
 {
 var realm = Realms.OfRegion(destination);
 var outline = Color.FromHtml("85919b");
 var outlineDeep = Color.FromHtml("454e5d");
 var outlineLight = Color.FromHtml("c5c9ba");

 if (realm is null)
 {
 DrawBeacon(x, baseY, outline, outlineDeep, outlineLight, time, font, label);
 return;
 }

 // Each realm's gateway is its own silhouette, so entering a realm
 // reads by itself rather than only by the realm's colour.
 DrawRealmGate(
 x,
 baseY,
 new Color(realm.Gateway.Colour),
 realm.Gateway.Shape,
 outline,
 outlineLight,
 time,
 font,
 label);
 }

 // A destination with no realm reads as a beacon, not an archway.
 private void DrawBeacon(float x, float groundY, Color outline, Color outlineDeep, Color outlineLight, float time, Font font, string label)
 {
 var glow = new Color(0.55f, 0.85f, 0.95f, 0.55f + 0.2f * Mathf.Sin(time * 2.2f));
 DrawRect(new Rect2(x - 10, groundY - 44, 20, 44), glow);
 DrawRect(new Rect2(x - 6, groundY - 40, 12, 40), new Color(0.85f, 0.97f, 1f, 0.35f));

 foreach (var sign in new[] { -1, 1 })
 {
 // Posts are 8 wide and centred 14 px either side of x. The -4 shifts each rect to its post's left
 // edge.
 var postX = x + sign * 14 - 4;
 DrawRect(new Rect2(postX, groundY - 48, 8, 48), outline);
 DrawRect(new Rect2(postX, groundY - 48, 2, 48), outlineLight);
 DrawRect(new Rect2(postX + 6, groundY - 48, 2, 48), outlineDeep);
 }

 DrawRect(new Rect2(x - 20, groundY - 54, 40, 7), outline);
 DrawRect(new Rect2(x - 20, groundY - 54, 40, 2), outlineLight);
 DrawRect(new Rect2(x - 20, groundY - 49, 40, 2), outlineDeep);

 var text = "To " + label;
 var w = font.GetStringSize(text, HorizontalAlignment.Left, -1, 8).X;
 // The dark copy is offset one pixel right and down to act as a drop shadow, so it must be drawn
 // before the light text.
 DrawString(font, new Vector2(x - w / 2 + 1, groundY - 58), text, HorizontalAlignment.Left, -1, 8, new Color(0, 0, 0, 0.7f));
 DrawString(font, new Vector2(x - w / 2, groundY - 59), text, HorizontalAlignment.Left, -1, 8, Color.FromHtml("f1e4c3"));
 }

 /// <summary>One silhouette per gateway shape (see GateShapes), drawn as geometry rather than a
 /// texture.</summary>
 private void DrawRealmGate(float x, float baseY, Color colour, string shape, Color outline, Color outlineLight, float time, Font font, string label)
 {
 // This uses the same pulse as the beacon glow, so alpha swings between 0.35 and 0.75 at the same
 // rate for every kind of crossing.
 var enter = new Color(colour.R, colour.G, colour.B, 0.55f + 0.2f * Mathf.Sin(time * 2.2f));
 var outer = GateShapes.At(shape, x, baseY, 24, 60);
 DrawColoredPolygon(outer, outline);
 DrawColoredPolygon(GateShapes.At(shape, x, baseY - 2, 17, 52), enter);
 // Repeating the first point closes the outline, because DrawPolyline doesn't join the ends
 // itself.
 DrawPolyline([.. outer, outer[0]], outlineLight, 1.5f);

 var text = "To " + label;
 var w = font.GetStringSize(text, HorizontalAlignment.Left, -1, 8).X;
 DrawString(font, new Vector2(x - w / 2 + 1, baseY - 66), text, HorizontalAlignment.Left, -1, 8, new Color(0, 0, 0, 0.7f));
 DrawString(font, new Vector2(x - w / 2, baseY - 67), text, HorizontalAlignment.Left, -1, 8, Color.FromHtml("f1e4c3"));
 }
}
