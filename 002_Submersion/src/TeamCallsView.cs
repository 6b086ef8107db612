/*
 * Draws the team-call overlay with Unity's immediate-mode GUI, so it belongs in an OnGUI pass. For
 * each NetworkPlayer with an active ping, it projects the ping point to the screen, pins it to an
 * edge band when out of view, and labels it with caller, state and distance from the local player.
 * It then compares the shared countdown deadline with the Netcode server clock and shows a number
 * or the "now" banner. Width and height are in scaled units, meaning screen pixels divided by
 * scale.
 */
using UnityEngine;

namespace Submersion
{
    /// <summary>
    /// Appels de l'équipe : bouée de ping (marqueur monde + flèche de bord
    /// hors champ + distance) et chiffres du compte à rebours synchronisé.
    /// </summary>
    public static class TeamCallsView
    {
        /// <summary>
        /// Built lazily on the first Draw, where GUI.skin is usable, then reused on later frames.
        /// </summary>
        private static GUIStyle marker, big, small;

        public static void Draw(NetworkPlayer local, float width, float height, float scale)
        {
            if (marker == null)
            {
                marker = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                };
            }
            if (big == null)
            {
                big = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 72,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                };
            }
            if (small == null)
            {
                small = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 14,
                    alignment = TextAnchor.MiddleCenter,
                };
            }

            var cam = Camera.main;
            if (cam != null)
            {
                foreach (var p in Object.FindObjectsByType<NetworkPlayer>(FindObjectsSortMode.None))
                {
                    if (p == null || !p.PingActive)
                    {
                        continue;
                    }

                    var world = p.PingPosition.Value + Vector3.up * 1.1f;
                    var wsp = cam.WorldToScreenPoint(world);
                    bool behind = wsp.z < 0f;
                    if (behind)
                    {
                        // A point behind the camera projects mirrored with negative z, so flipping
                        // both axes turns the marker toward the side where the ping really is.
                        wsp = new Vector3(Screen.width - wsp.x, Screen.height - wsp.y, -wsp.z); // miroir quand c'est derrière
                    }

                    float sx = wsp.x / scale;
                    // GUI y grows downward while screen y grows upward, and dividing by scale
                    // matches the width and height units.
                    float sy = (Screen.height - wsp.y) / scale;
                    // Hors champ : collé au bord, façon flèche de direction.
                    bool offscreen = behind || sx < 30f || sx > width - 30f || sy < 40f || sy > height - 90f;
                    sx = Mathf.Clamp(sx, 30f, width - 30f);
                    // The margins are 30 at each side, 40 at the top and 90 at the bottom, so a
                    // width of 800 keeps x within 30..770.
                    sy = Mathf.Clamp(sy, 40f, height - 90f);
                    if (behind)
                    {
                        // Behind-camera pings are forced onto the bottom band whatever their
                        // mirrored height.
                        sy = height - 90f;
                    }

                    // Client ids wrap onto four crew slots, so client 5 shows as slot 1.
                    string who = Model.Crew.Short((int)(p.OwnerClientId % 4));
                    string tag = p.CanAct ? Loc.L("APPEL") : Loc.L("À TERRE");
                    // Without a local player the distance reads 0 m.
                    float dist = local != null ? Vector3.Distance(local.transform.position, p.PingPosition.Value) : 0f;
                    // Pulsation discrète du marqueur : attire l'œil sans
                    // donner l'impression que l'appel « parle » de lui-même.
                    float pulse = 0.65f + 0.35f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 4f));
                    // Alpha swings between 0.65 and 1.0, repeating about every 0.79 s.
                    GUI.color = new Color(1f, 0.78f, 0.25f, pulse);
                    GUI.Label(new Rect(sx - 110, sy - 34, 220, 22), (offscreen ? "◆ " : "▼ ") + tag + " · " + who, marker);
                    GUI.color = new Color(1f, 1f, 1f, 0.85f);
                    GUI.Label(new Rect(sx - 110, sy - 14, 220, 20), string.Format("{0:0} m", dist), small);
                }
            }

            // Resets the tint so the countdown does not inherit the last ping's colour.
            GUI.color = Color.white;
            var net = ChapterNet.Instance;
            if (net == null || !net.IsSpawned || Unity.Netcode.NetworkManager.Singleton == null)
            {
                return;
            }
            // Both values are on the server timeline, so every client counts down together.
            double remaining = net.CountdownUntil.Value - Unity.Netcode.NetworkManager.Singleton.ServerTime.Time;
            // Bandeau : le nombre, puis << MAINTENANT >> au top, puis ça s'efface.
            if (remaining <= 0 || remaining > 3.6)
            {
                return;
            }

            big.normal.textColor = remaining > 0.6 ? new Color(1f, 0.85f, 0.35f) : new Color(0.35f, 1f, 0.6f);
            // Inside the 0–3.6 s window, 3.6 shows 3, 1.2 shows 1 and 0.61 shows 1, and at 0.6 or
            // below "now" shows until zero, giving three one-second digits.
            string text = remaining > 0.6 ? Mathf.CeilToInt((float)(remaining - 0.6)).ToString() : Loc.L("MAINTENANT");
            GUI.Label(new Rect(width / 2 - 250f, height / 2 - 150f, 500, 90), text, big);
            // A negative caller id is clamped to slot 0.
            GUI.Label(new Rect(width / 2 - 250f, height / 2 - 70f, 500, 24),
                string.Format(Loc.L("Compte à rebours lancé par {0}"), Model.Crew.Short(Mathf.Max(0, net.CountdownBy.Value))), small);
        }
    }
}
