/*
 * Draws a toggleable top-down plan of the current floor. Update flips the static Open flag on the
 * map key, and forces it closed while the game menu or the notebook is showing. OnGUI reads the
 * floor from the ChapterNet singleton's runtime and fits every room that has a four-value rect
 * into one square screen area. It then paints, in order, rooms tinted by condemnation state, link
 * seams, beacons, detected devices and players, so each later layer sits on top of the earlier
 * ones.
 */
using System.Linq;
using Submersion.Model;
using UnityEngine;

namespace Submersion {
// ===========================================================================
// Chapitre III — carte tactique d'étage (couloirs, salles, coupures)
// ===========================================================================
public sealed class ChapterMap : MonoBehaviour {
    /// <summary>
    /// Public static so other code can read whether the map is showing; only Update writes it.
    /// </summary>
    public static bool Open { get; private set; }
    /// <summary>
    /// Indexed by OwnerClientId % 4, the same index passed to Crew.Short, so a player's colour and
    /// label agree.
    /// </summary>
    static readonly Color[] Colours = {
        new Color(0.35f, 0.8f, 1f), new Color(1f, 0.75f, 0.25f),
        new Color(0.6f, 1f, 0.45f), new Color(1f, 0.45f, 0.7f) };

    void Update() {
        // Closing here rather than just skipping means the map does not pop back when the menu or
        // notebook closes.
        if (GameMenu.Visible || ChapterNet.NotebookOpen) { Open = false; return; }
        if (Controls.Pressed(Act.Map)) Open = !Open;
    }

    void OnGUI() {
        HudSkin.Use();
        var net = ChapterNet.Instance;
        var rt = net != null ? net.Runtime : null;
        if (!Open || rt == null) return;
        // Rect is read as [x0, z0, x1, z1]; rooms without exactly four values are neither drawn
        // nor counted in the bounds below.
        var rooms = rt.Floor.Rooms.Where(r => r.Rect != null && r.Rect.Length == 4).ToList();
        if (rooms.Count == 0) return;
        float minX = (float)rooms.Min(r => r.Rect[0]), minZ = (float)rooms.Min(r => r.Rect[1]);
        float maxX = (float)rooms.Max(r => r.Rect[2]), maxZ = (float)rooms.Max(r => r.Rect[3]);
        // For example, a 1920x1080 screen gives min(1840, 960, 760) = 760 pixels.
        float size = Mathf.Min(Screen.width - 80, Screen.height - 120, 760);
        // One uniform scale for both axes keeps rooms square, and the floor of 1 avoids dividing
        // by zero when all rects collapse to a point. A 40 by 25 unit floor at size 760 gives 19
        // pixels per unit.
        float scale = size / Mathf.Max(maxX - minX, maxZ - minZ, 1f);
        var area = new Rect((Screen.width - size) / 2, (Screen.height - size) / 2 + 20, size, size);
        // Screen y grows downward, so z is flipped by measuring from maxZ, and the rect's top edge
        // comes from z1.
        Rect ToScreen(double x0, double z0, double x1, double z1) =>
            new Rect(area.x + (float)(x0 - minX) * scale, area.y + (float)(maxZ - z1) * scale,
                (float)(x1 - x0) * scale, (float)(z1 - z0) * scale);
        Vector2 Point(float mx, float mz) => new Vector2(area.x + (mx - minX) * scale, area.y + (maxZ - mz) * scale);

        // Drawn first so it stays behind the rooms; the extra 40 pixels above the area hold the
        // title.
        GUI.Box(new Rect(area.x - 12, area.y - 40, area.width + 24, area.height + 52),
            string.Format(Loc.L("PLAN · {0}   (Tab pour fermer)"), rt.Floor.Title));

        var manager = Unity.Netcode.NetworkManager.Singleton;
        var me = manager != null ? manager.LocalClient?.PlayerObject : null;
        // Null when there is no local player object, in which case no room gets highlighted.
        string mine = me != null ? rt.RoomAt(me.transform.position.x, me.transform.position.z) : null;
        // Only the first exit is labelled.
        string exitRoom = rt.Floor.Exits.FirstOrDefault()?.Room;
        var nameStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter, wordWrap = true };
        nameStyle.normal.textColor = Color.white;
        foreach (var r in rooms) {
            // Without a condemnation tracker every room counts as open; the colour priority is
            // condemned, warned, refuge, then default.
            var cd = rt.Condemn != null ? rt.Condemn.State(r.Id) : Condemnation.Open;
            var col = cd == Condemnation.Condemned ? new Color(0.55f, 0.12f, 0.12f, 0.9f)
                : cd == Condemnation.Warned ? new Color(0.75f, 0.45f, 0.10f, 0.9f)
                : r.HasTag("refuge") ? new Color(0.15f, 0.38f, 0.25f, 0.9f)
                : new Color(0.22f, 0.25f, 0.28f, 0.9f);
            // The room holding the local player is shifted 25% toward white.
            if (r.Id == mine) col = Color.Lerp(col, Color.white, 0.25f);
            var rect = ToScreen(r.Rect[0], r.Rect[1], r.Rect[2], r.Rect[3]);
            GUI.color = col; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = Color.white;
            string name = r.Name ?? r.Id;
            if (r.Id == exitRoom) name += "\n▲ SORTIE";
            if (r.HasTag("refuge")) name += "\n(refuge)";
            // Names are skipped on rooms too small to fit them.
            if (rect.width > 34 && rect.height > 18) GUI.Label(rect, name, nameStyle);
        }
        GUI.color = new Color(0.85f, 0.85f, 0.70f);
        foreach (var l in rt.Floor.Links.Where(l => l.X.HasValue && l.Z.HasValue)) {
            var p = Point((float)l.X.Value, (float)l.Z.Value);
            // Duct seams span 1.8 world units and other types 3, both converted to pixels; Axis
            // "x" draws a horizontal bar, any other value a vertical one.
            float seg = (l.Type == "duct" ? 1.8f : 3f) * scale;
            var seam = l.Axis == "x" ? new Rect(p.x - seg / 2, p.y - 2, seg, 4)
                : new Rect(p.x - 2, p.y - seg / 2, 4, seg);
            GUI.DrawTexture(seam, Texture2D.whiteTexture);
        }
        // balises posées et dispositifs détectés
        var markStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        for (int i = 0; i < net.Beacons.Count; i++) {
            var b = net.Beacons[i];
            var p = Point(b.x, b.z);
            GUI.color = Color.white;
            // The beacon's w component picks one of the four symbols.
            GUI.Label(new Rect(p.x - 10, p.y - 10, 20, 20), ToolsView.Symbols[(int)b.w % 4], markStyle);
        }
        foreach (var fx in ToolsView.Detected) {
            // Skips destroyed entries and devices that are no longer live.
            if (fx == null || !fx.Live) continue;
            var p = Point(fx.transform.position.x, fx.transform.position.z);
            GUI.color = new Color(0.55f, 0.8f, 1f);
            GUI.Label(new Rect(p.x - 10, p.y - 10, 20, 20), "⚡", markStyle);
        }
        GUI.color = Color.white;
        // All players are searched every frame; unspawned ones are skipped.
        foreach (var pl in Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None)) {
            if (!pl.IsSpawned) continue;
            var p = Point(pl.transform.position.x, pl.transform.position.z);
            int idx = (int)(pl.OwnerClientId % 4);
            bool self = me != null && pl.gameObject == me.gameObject;
            GUI.color = Color.black;
            // A black square behind the coloured one acts as an outline, larger for the local
            // player (16 against 12).
            GUI.DrawTexture(new Rect(p.x - (self ? 8 : 6), p.y - (self ? 8 : 6), self ? 16 : 12, self ? 16 : 12), Texture2D.whiteTexture);
            GUI.color = Colours[idx];
            GUI.DrawTexture(new Rect(p.x - 5, p.y - 5, 10, 10), Texture2D.whiteTexture);
            GUI.color = Color.white;
            GUI.Label(new Rect(p.x + 8, p.y - 9, 120, 18), Crew.Short(idx) + (self ? Loc.L(" (vous)") : ""));
        }
        // Resets the tint so later GUI drawing is not coloured.
        GUI.color = Color.white;
    }
}
}
