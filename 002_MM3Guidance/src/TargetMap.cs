using System;
using UnityEngine;

namespace MM3Guidance
{
    /// <summary>
    /// A window with a map of the body, latitude against longitude (north up, 180° W at the left
    /// edge), on which a click sets one target row. The enabled targets and the origin are marked
    /// on it. The map is drawn at 2 px per degree at a fixed place in the window, so a window-local
    /// point (x, y) on it is longitude (x - 10) / 2 - 180 and latitude 90 - (y - 24) / 2.
    /// </summary>
    public class TargetMap
    {
        /// <summary>Differs from the guidance window's 0x4D4D3301.</summary>
        private const int WinId = 0x4D4D3302;
        /// <summary>The map's rectangle inside the window, in pixels.</summary>
        private const float MapX = 10f, MapY = 24f, MapW = 720f, MapH = 360f;
        /// <summary>Texels of the map picture: one per degree.</summary>
        private const int TexW = 360, TexH = 180;
        private static readonly Color ColTarget = new Color(1f, 0.85f, 0.10f);
        private static readonly Color ColRow = new Color(1f, 0.35f, 0.25f);
        private static readonly Color ColOrigin = new Color(0.4f, 0.9f, 1f);

        /// <summary>
        /// Right of the guidance window (80..580). A height of 0 lets GUILayout.Window fit it to the
        /// content.
        /// </summary>
        private Rect window = new Rect(600f, 90f, MapW + 2 * MapX, 0f);
        private CelestialBody body;
        private TargetPoint[] targets;
        private int slots, row;
        private double originLat, originLon;
        private bool haveOrigin;
        private Action<int, double, double> onPick;
        private CelestialBody texBody;
        private Texture2D tex;
        private GUIStyle markStyle;

        /// <summary>Whether the window shows.</summary>
        public bool open { get; private set; }

        /// <summary>
        /// Shows the map for row `row` of `targets`. The enabled rows among the first `slots` are
        /// marked, the origin when `haveOrigin`; a click calls onPick(row, lat, lon).
        /// </summary>
        public void Open(CelestialBody body, TargetPoint[] targets, int slots, int row,
                         double originLat, double originLon, bool haveOrigin, Action<int, double, double> onPick)
        {
            this.body = body;
            this.targets = targets;
            this.slots = slots;
            this.row = row;
            this.originLat = originLat;
            this.originLon = originLon;
            this.haveOrigin = haveOrigin;
            this.onPick = onPick;
            open = true;
        }

        /// <summary>Hides the window; the picture of the body is kept for the next opening.</summary>
        public void Close()
        {
            open = false;
        }

        /// <summary>Draws the window; called from OnGUI while open.</summary>
        public void Draw()
        {
            if (!open) return;
            if (body == null || targets == null)
            {
                Close();
                return;
            }
            // A destroyed texture compares equal to null, so it is made again.
            if (tex == null || texBody != body) MakeTexture();
            if (markStyle == null)
                markStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Bold };
            window = GUILayout.Window(WinId, window, DrawWindow, "Target map — " + body.bodyName,
                                      GUILayout.Width(MapW + 2 * MapX));
        }

        private void DrawWindow(int id)
        {
            GUI.DrawTexture(new Rect(MapX, MapY, MapW, MapH), tex);
            for (int i = 0; i < slots && i < targets.Length; i++)
            {
                TargetPoint t = targets[i];
                if (t != null && t.enabled) Mark(t.lat, t.lon, (i + 1).ToString(), i == row ? ColRow : ColTarget);
            }
            if (haveOrigin) Mark(originLat, originLon, "Pad", ColOrigin);

            // Window functions get window-local mouse positions.
            Event e = Event.current;
            if (e.type == EventType.MouseDown)
            {
                Vector2 p = e.mousePosition;
                if (p.x >= MapX && p.x < MapX + MapW && p.y >= MapY && p.y < MapY + MapH)
                {
                    // In double, so a click on a whole pixel gives a whole half degree.
                    double lon = (p.x - MapX) / (double)MapW * 360.0 - 180.0;
                    double lat = 90.0 - (p.y - MapY) / (double)MapH * 180.0;
                    e.Use();
                    if (onPick != null) onPick(row, lat, lon);
                }
            }

            // The layout continues below the map, which is drawn at a fixed place above.
            GUILayout.Space(MapH + 8f);
            GUILayout.BeginHorizontal();
            TargetPoint r = row >= 0 && row < targets.Length ? targets[row] : null;
            GUILayout.Label(r != null && !string.IsNullOrEmpty(r.name)
                ? string.Format("Click the map to set target {0} ({1}).", row + 1, r.name)
                : string.Format("Click the map to set target {0}.", row + 1));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Close", GUILayout.Width(60f))) Close();
            GUILayout.EndHorizontal();
            GUI.DragWindow(new Rect(0f, 0f, MapW + 2 * MapX, 20f));
        }

        /// <summary>A dot at the point with a label to its right.</summary>
        private void Mark(double lat, double lon, string text, Color c)
        {
            float x = MapX + (float)((Geo.WrapLon(lon) + 180.0) / 360.0 * MapW);
            float y = MapY + (float)((90.0 - lat) / 180.0 * MapH);
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(new Rect(x - 2f, y - 2f, 5f, 5f), Texture2D.whiteTexture);
            GUI.color = prev;
            markStyle.normal.textColor = c;
            GUI.Label(new Rect(x + 4f, y - 9f, 60f, 18f), text, markStyle);
        }

        /// <summary>
        /// The picture of the body, one texel per degree, from its terrain heights: on a body with
        /// an ocean, blue below sea level and green to brown to white above; otherwise grey from the
        /// lowest to the highest point. A lighter line every 30°.
        /// </summary>
        private void MakeTexture()
        {
            if (tex != null) UnityEngine.Object.Destroy(tex);
            double[] h = new double[TexW * TexH];
            double lo = double.MaxValue, hi = double.MinValue;
            for (int j = 0; j < TexH; j++)
            {
                for (int i = 0; i < TexW; i++)
                {
                    // Texture row 0 is the bottom of the picture: the south.
                    double v = body.TerrainAltitude(-90.0 + (j + 0.5) * 180.0 / TexH,
                                                    -180.0 + (i + 0.5) * 360.0 / TexW, true);
                    h[j * TexW + i] = v;
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            }
            bool sea = body.ocean;
            double floor = sea ? 0.0 : lo;
            double span = Math.Max(1.0, hi - floor);
            Color32[] px = new Color32[h.Length];
            for (int k = 0; k < h.Length; k++)
            {
                Color c;
                float f = Mathf.Clamp01((float)((h[k] - floor) / span));
                if (sea && h[k] <= 0)
                    c = Color.Lerp(new Color(0.04f, 0.10f, 0.30f), new Color(0.15f, 0.35f, 0.65f),
                                   Mathf.Clamp01(1f + (float)(h[k] / 5000.0)));
                else if (sea)
                    c = f < 0.5f ? Color.Lerp(new Color(0.25f, 0.50f, 0.20f), new Color(0.55f, 0.45f, 0.30f), f * 2f)
                                 : Color.Lerp(new Color(0.55f, 0.45f, 0.30f), new Color(0.95f, 0.95f, 0.95f), f * 2f - 1f);
                else
                    c = Color.Lerp(new Color(0.25f, 0.25f, 0.25f), new Color(0.85f, 0.85f, 0.85f), f);
                if ((k % TexW) % 30 == 0 || (k / TexW) % 30 == 0) c = Color.Lerp(c, Color.white, 0.25f);
                px[k] = c;
            }
            tex = new Texture2D(TexW, TexH, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(px);
            tex.Apply();
            texBody = body;
        }
    }
}
