/*
 * Handles the local player's interaction with nearby devices for AI proposals and the access
 * console, and draws the matching prompt. Each Update picks the nearest device view in reach and
 * finds an open proposal tied to it. It then applies the console toggles and the emergency cancel,
 * and while Interact is held it re-sends accept or a vote every 0.25 s. Release ends a hold
 * whenever the target, the input state or the enabled state changes. OnGUI reads the nearby and
 * proposal fields that Update left, so it shows nothing once Update has cleared them.
 */
using System.Linq;
using Submersion.Model;
using UnityEngine;
using UnityEngine.InputSystem;
namespace Submersion
{
    /// Proximity console + invitation prompt for AI proposals.
    public sealed class AdvisorView : MonoBehaviour
    {
        /// <summary>
        /// The device in reach this frame, and the device currently receiving a held action.
        /// </summary>
        DeviceView nearby, held;
        AdvisorProposalData proposal;
        /// <summary>
        /// Console choices toggled by keys: whether the vote delegates, and whether it targets the
        /// security domain or maintenance.
        /// </summary>
        bool delegateYes = true, security;
        /// <summary>
        /// Countdown to the next repeat of a held action; zero means the next held frame sends at
        /// once.
        /// </summary>
        float heartbeat;

        static NetworkPlayer Player =>
            SessionController.Instance?.LocalPlayer;
        /// <summary>
        /// Views with no matching device index are ignored, and nothing is sent without a local
        /// player.
        /// </summary>
        void Send(DeviceView view, string action, int value = 0)
        {
            var net = ChapterNet.Instance;
            int index = net.DeviceIndex(view.Device);
            if (index >= 0)
                Player?.Use(index,
                    ChapterNet.ActionIndex(
                        net.Data.Devices[index], action),
                    value);
        }
        /// <summary>
        /// Sends release only if a hold was active, then resets the countdown so the next hold
        /// sends immediately.
        /// </summary>
        void Release()
        {
            if (held != null) Send(held, "release");
            held = null; heartbeat = 0;
        }
        /// <summary>
        /// Written by Update on each frame that passes its guard; an early return leaves the last
        /// value in place.
        /// </summary>
        public static bool NearConsole
        {
            get; private set;
        }

        void Update()
        {
            var net = ChapterNet.Instance;
            var player = Player;
            var keyboard = Keyboard.current;
            if (net == null || !net.Ready || player == null ||
                !player.CanAct || keyboard == null ||
                ChapterInteraction.BlocksInput)
            {
                // Any blocked state ends the hold and clears nearby, which also hides the GUI
                // prompts.
                Release();
                nearby = null;
                return;
            }

            // Keeps views within 3 units vertically, then takes the closest by horizontal distance
            // if it lies within 2.2. A view 1.5 away wins over one 2.0 away, and a single view 2.5
            // away gives null.
            nearby = DeviceView.All
                .Where(v => v != null &&
                    Mathf.Abs(v.transform.position.y -
                        player.transform.position.y) < 3)
                .OrderBy(v => Vector2.Distance(
                    new Vector2(v.transform.position.x,
                        v.transform.position.z),
                    new Vector2(player.transform.position.x,
                        player.transform.position.z)))
                .FirstOrDefault(v => Vector2.Distance(
                    new Vector2(v.transform.position.x,
                        v.transform.position.z),
                    new Vector2(player.transform.position.x,
                        player.transform.position.z)) < 2.2f);
            // Only Offered or Warning proposals count. They match either at their own station, or
            // at a door whose Between() includes the station's room.
            proposal = nearby == null ? null :
                net.Data.Advisors.FirstOrDefault(p =>
                {
                    var state = net.Runtime.Advisor.State(p.Id);

                    if (state != ProposalState.Offered &&
                        state != ProposalState.Warning)
                        return false;

                    if (p.Station == nearby.Device)
                        return true;

                    var door = net.Data.Devices.FirstOrDefault(
                        d => d.Id == nearby.Device);
                    var stationDevice = net.Data.Devices.FirstOrDefault(
                        d => d.Id == p.Station);

                    return nearby.Type == "door" && stationDevice != null &&
                        door?.Between()?.Contains(stationDevice.Room)
                            == true;
                });
            bool consoleNear = nearby != null &&
                nearby.Type == "access_console";
            NearConsole = consoleNear;

            // Moving to another device ends the hold on the previous one.
            if (held != nearby)
                Release();

            if (consoleNear &&
                Controls.Pressed(Act.ConsoleSecurity))
            {
                // Changing the domain or the vote restarts the hold, so every send after the
                // change carries the new choice.
                security = !security;
                Release();
            }
            if (consoleNear &&
                Controls.Pressed(Act.ConsoleDelegate))
            {
                delegateYes = !delegateYes;
                Release();
            }

            if (proposal != null &&
                Controls.Pressed(Act.Emergency))
            {
                // Cancel goes to the nearby device, which may be a door rather than the station.
                Send(nearby, "cancel");
                Release();
                return;
            }

            // Accepting is only offered at an advisor station while the proposal is still Offered.
            bool station = proposal != null &&
                nearby.Type == "advisor_station" &&
                net.Runtime.Advisor.State(proposal.Id) ==
                    ProposalState.Offered;

            // Passing null as the target when neither a console nor an accepting station is near
            // keeps a hold from starting.
            if (Controls.Holding("ia", Act.Interact,
                consoleNear || station ? nearby : null))
            {
                held = nearby;
                // The first held frame sends at once because heartbeat starts at zero; after that,
                // one send goes out every 0.25 s.
                heartbeat -= Time.deltaTime;

                if (heartbeat <= 0)
                {
                    heartbeat = .25f;
                    // At a console, the action names the domain and the value carries the vote, 1
                    // to delegate. At a station, the action is accept with value 0.
                    Send(nearby,
                        consoleNear ?
                            (security ? "security" : "maintenance") :
                            "accept",
                        consoleNear && delegateYes ? 1 : 0);
                }
            }
            else
                Release();
        }

        /// <summary>
        /// Ends any hold when the component is disabled, so the device gets its release.
        /// </summary>
        void OnDisable()
        {
            Release();
        }

        void OnGUI()
        {
            HudSkin.Use();
            var net = ChapterNet.Instance;
            if (net == null || !net.Ready || nearby == null) return;

            if (nearby.Type == "access_console")
            {
                // A nonzero value in a domain shows the AI holding it; otherwise the text shows
                // "personne".
                string m = net.Get(nearby.Device +
                    ".maintenance") != 0 ? "ÉCHO" : Loc.L("personne");
                string s = net.Get(nearby.Device + ".security") != 0 ? "ÉGIDE" : Loc.L("personne");
                string subject = security ? Loc.L("SÛRETÉ") : Loc.L("MAINTENANCE");
                string delegate_ = delegateYes ?
                    (security ? "ÉGIDE" : "ÉCHO") : Loc.L("personne");

                GUI.Box(new Rect(Screen.width / 2f - 280,
                    Screen.height - 265, 560, 120),
                    Loc.L("CONSOLE D'ACCÈS — vote des joueurs présents") + "\n" +
                    string.Format(Loc.L("Maintenance : {0} · Sûreté : {1}"), m, s) + "\n" +
                    string.Format(Loc.L("Vote : {0} → {1}"), subject, delegate_) + "\n" +
                    string.Format(Loc.L("{0} : changer de domaine · {1} : changer le vote · Maintenir {2} 3 s"),
                        Controls.Display(Act.ConsoleSecurity), Controls.Display(Act.ConsoleDelegate), Controls.Display(Act.Interact)));
                return;
            }

            if (proposal == null && nearby.Type == "advisor_station")
            {
                // The AI named here depends only on whether the device id contains "egide".
                string ai = nearby.Device.Contains("egide") ?
                    "ÉGIDE" : "ÉCHO";
                GUI.Box(new Rect(Screen.width / 2f - 300,
                    Screen.height - 250, 600, 72),
                    string.Format(Loc.L("POSTE D'{0} — aucune proposition en cours"), ai) + "\n" +
                    string.Format(Loc.L("Quand {0} proposera d'agir, sa demande s'affichera ici : maintenir {1} 3 s pour l'accepter."), ai, Controls.Display(Act.Interact)));
                return;
            }

            if (proposal != null)
            {
                // True for Warning, which shows the countdown instead of the accept prompt.
                bool waiting = net.Runtime.Advisor.State(
                    proposal.Id) == ProposalState.Warning;
                string cancel = Controls.Display(Act.Emergency);
                // Remaining is divided by the engine tick rate and rounded up, so 45 at a rate of
                // 30 shows 2 s. Away from a station, only cancelling is offered.
                string action = waiting ?
                    string.Format(Loc.L("Exécution dans {0} s · {1} : ANNULER"),
                        Mathf.CeilToInt(
                            net.Runtime.Advisor.Remaining(proposal.Id) /
                            (float)net.Engine.TickRate), cancel) :
                    nearby.Type == "advisor_station" ?
                        string.Format(Loc.L("Maintenir {0} 3 s : accepter · {1} : ANNULER"),
                            Controls.Display(Act.Interact), cancel) :
                        string.Format(Loc.L("{0} : ANNULER au poste de cette porte"), cancel);
                GUI.Box(new Rect(
                    Screen.width / 2f - 310, Screen.height - 280,
                    620, 135),
                    (waiting ? Loc.L("PRÉAVIS") : Loc.L("PROPOSITION")) + " — " +
                    (proposal.Ai == "egide" ? "ÉGIDE" : "ÉCHO") + "\n" +
                    net.Text(proposal.Announce) + "\n" +
                    net.Text(proposal.Consequence) + "\n" + action);
            }
        }
    }
}
