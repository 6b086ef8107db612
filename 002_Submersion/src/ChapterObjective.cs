/*
 * Shows the floor objective as a banner at the top left. Update starts a 12-second unscaled
 * display whenever the floor id changes, and toggles a pinned state on the objective key unless
 * another interface is taking input. Lines builds the text, with the title first, then the goal,
 * breach steps, the current hint, floor clocks and a key reminder. OnGUI measures those lines to
 * size the backdrop and then draws them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Submersion.Model.Puzzles;
using UnityEngine;

namespace Submersion {
// ===========================================================================
// Chapitre III — objectif d'étage : bannière escamotable
// ===========================================================================
public sealed class ChapterObjective : MonoBehaviour {
    /// <summary>
    /// open is the player's pinned state; showUntil is the unscaled time when automatic display
    /// ends.
    /// </summary>
    bool open; float showUntil;

    void Update() {
        var net = ChapterNet.Instance;
        if (net == null || !net.Ready || net.Runtime == null) return;
        // This check runs before the input guards, so the timer starts even while a menu is open;
        // floor starts null, so the first ready frame also shows the banner. A change at t=100
        // shows it until t=112.
        if (floor != net.FloorId) { floor = net.FloorId; showUntil = Time.unscaledTime + 12f; }
        // Each of these guards only blocks the toggle key, not the timed display.
        if (SessionController.Instance != null && SessionController.Instance.MenuOpen) return;
        if (ChapterInteraction.BlocksInput) return; // une interaction est en cours
        if (AdvisorView.NearConsole) return; // la console de l'Advisor
        if (Controls.Pressed(Act.Objective)) open = !open;
    }

    /// <summary>
    /// Needs net.Runtime set; OnGUI relies on entry 0 being the title and entry 1 the goal.
    /// </summary>
    public static string[] Lines(ChapterNet net) {
        var rt = net.Runtime;
        var exit = rt.Floor.Exits.FirstOrDefault();
        // The regex strips a bracketed tag that starts with E and digits, along with the spaces
        // before it, so "Sas (E2 nord)" becomes "Sas"; the exit's room name, or else its id, is
        // then appended.
        var l = new System.Collections.Generic.List<string> {
            rt.Floor.Title ?? rt.Floor.Id,
            net.Completed.Value ? "Étage gagné : rassemblez l'équipe au pied de la montée."
                : "But : " + (exit?.Name != null ? System.Text.RegularExpressions.Regex.Replace(exit.Name, @"\s*\(E\d+[^)]*\)", "") : "rejoindre la sortie de l'étage") + (exit != null ? " — " + (rt.Floor.Room(exit.Room)?.Name ?? exit.Room) : "")
        };
        // percée : étapes, l'étage suivant est indiqué
        var breach = net.Data.Devices.FirstOrDefault(d => d.Type == "breach_console");
        // Breach steps only apply when this floor is listed and a next floor exists to name.
        int fIdx = Array.IndexOf(ChapterFlow.FloorContent, rt.Floor.Id);
        if (!net.Completed.Value && breach != null && breach.Params["conditions"] is JArray cond && fIdx >= 0 && fIdx + 1 < ChapterFlow.FloorContent.Length) {
            // The goal line is replaced by the mission text, with hyphens in the next floor id
            // turned into minus signs.
            l[1] = string.Format(net.Text("percee.mission"), ChapterFlow.FloorContent[fIdx + 1].Replace("-", "−"));
            for (int i = 0; i < cond.Count; i++) {
                // A step whose text is empty or equals its own key is left out; shown steps are
                // ticked when their condition holds.
                string step = net.Text($"percee.{rt.Floor.Id}.{i}");
                if (!string.IsNullOrEmpty(step) && step != $"percee.{rt.Floor.Id}.{i}")
                    l.Add((Expr.True(cond[i], net.Get) ? "■ " : "□ ") + step);
            }
        }
        // piste courante
        if (!net.Completed.Value) {
            // Takes the first hint that has a level, whose Requires holds and whose Until does not
            // yet hold; only its first level is shown.
            var hint = net.Data.Hints.FirstOrDefault(h => h.Levels.Count > 0
                && Expr.True(h.Requires, net.Get) && (h.Until == null || !Expr.True(h.Until, net.Get)));
            if (hint != null) l.Add(Loc.L("Piste : ") + net.Text(hint.Levels[0]));
        }
        // One line per floor clock, showing the value stored under "<id>.percent".
        foreach (var c in net.Data.Devices.Where(d => d.Type == "floor_clock"))
            l.Add(string.Format(Loc.L("{0} : {1} %"), c.Title ?? Loc.L("Horloge de l'étage"), net.Get(c.Id + ".percent")));
        l.Add(string.Format(Loc.L("{0} : MANUEL (indice) · {1} : carnet · {2} : plan"), Controls.Display(Act.Hint), Controls.Display(Act.Journal), Controls.Display(Act.Map)));
        return l.ToArray();
    }

    GUIStyle title, body;
    string floor;

    void OnGUI() {
        HudSkin.Use();
        var net = ChapterNet.Instance;
        if (net == null || !net.Ready || net.Runtime == null || GameMenu.Visible || ChapterNet.NotebookOpen) return;
        if (!open && Time.unscaledTime > showUntil) return;
        // Created lazily here because GUI.skin is only usable inside OnGUI.
        title ??= new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, wordWrap = true };
        body ??= new GUIStyle(GUI.skin.label) { fontSize = 14, wordWrap = true };
        var ls = Lines(net);
        float w = Mathf.Min(460, Screen.width - 32);
        float x = 16, y = 104;
        float th = title.CalcHeight(new GUIContent("OBJECTIF — " + ls[0]), w - 24);
        // Top padding of 10, the title, each body line plus 4 spacing, and bottom padding of 10,
        // with 22 more reserved for the key hint when not pinned; this must match the measurements
        // in the drawing loop.
        float h = 10 + th + ls.Skip(1).Sum(l => body.CalcHeight(new GUIContent(l), w - 24) + 4) + 10 + (open ? 0 : 22);
        GUI.color = new Color(0, 0, 0, 0.6f);
        GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
        GUI.color = Color.white;
        GUI.Label(new Rect(x + 12, y + 8, w - 24, th), "OBJECTIF — " + ls[0], title);
        float ny = y + 12 + th;
        foreach (var l in ls.Skip(1)) {
            float lh = body.CalcHeight(new GUIContent(l), w - 24);
            GUI.Label(new Rect(x + 12, ny, w - 24, lh), l, body);
            ny += lh + 4;
        }
        // Placed in the 22 pixels reserved at the bottom.
        if (!open)
            GUI.Label(new Rect(x + 12, y + h - 28, w - 24, 20), string.Format(Loc.L("({0} : afficher / masquer)"), Controls.Display(Act.Objective)), body);
    }
}
}
