/*
 * Runs a scripted network check of the advisor proposal flow in debug builds, driven by a role
 * given on the command line. Install creates a persistent object that carries the role, and Start
 * then runs one script for "host", one for "late", and the client script for any other value.
 * Every wait goes through Until, which sets the shared failed flag on timeout, so each step checks
 * failed before going on. The host and client scripts depend on each other's timing: the host
 * waits for the client's read, its accepted proposal and its vote, while the client waits for the
 * host's teleports and its cancellation.
 */
using System.Collections;
using Submersion.Model;
using UnityEngine;
namespace Submersion
{
    /// Explicit debug build only. Checks late join, host participation,
    /// proposal replication, short hold rejection and minority/majority
    /// delegation.
    public sealed class AdvisorSmoke : MonoBehaviour
    {
        /// <summary>
        /// Value of --advisor-test; it chooses which branch of Start runs.
        /// </summary>
        string role;
        /// <summary>
        /// Set by Until when a condition times out and checked after each wait, so the script stops
        /// at the first failure.
        /// </summary>
        bool failed;
        ChapterNet Logic =>
            ChapterNet.Instance;
        NetworkPlayer Player =>
            SessionController.Instance?.LocalPlayer;

        Unity.Netcode.NetworkManager Net =>
            Unity.Netcode.NetworkManager.Singleton;

        /// <summary>
        /// Runs before the first scene loads; without a debug build or a non-empty --advisor-test
        /// value, nothing is created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(
            RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            string armed = CommandLine.Value("--advisor-test");

            if (!Debug.isDebugBuild || string.IsNullOrEmpty(armed))
                return;

            GameObject host = new("Advisor network validation");
            // Kept across scene loads, so the coroutine keeps running when scenes change.
            DontDestroyOnLoad(host);
            host.AddComponent<AdvisorSmoke>().role = armed;
        }

        /// <summary>
        /// Polls the condition once per frame until it holds or the deadline passes. It uses real
        /// time, so time scale does not stretch the 55 s default. The check after the loop decides
        /// failure, so a condition met on the last frame still passes.
        /// </summary>
        System.Collections.IEnumerator Until(
            System.Func<bool> done, string label,
            float seconds = 55)
        {
            float end = Time.realtimeSinceStartup + seconds;

            while (!done() && Time.realtimeSinceStartup < end)
                yield return null;

            if (!done())
            {
                failed = true;
                Debug.LogError(
                    "ADVISOR_FAIL " + role + " " + label);
            }
        }

        /// <summary>
        /// Resolves the device id and action name to indices, then sends them through the local
        /// player as a player's own input would be.
        /// </summary>
        void Use(string id, string action, int value = 0)
        {
            int index = Logic.DeviceIndex(id);

            Player.Use(index, ChapterNet.ActionIndex(
                Logic.Data.Devices[index], action), value);
        }

        /// <summary>
        /// Re-sends the action 16 times at 0.25 s intervals, about 4 s of continuous hold, then
        /// sends release once.
        /// </summary>
        System.Collections.IEnumerator Hold(
            string id, string action, int value = 0)
        {
            for (int i = 0; i < 16; i++)
            {
                Use(id, action, value);
                yield return new WaitForSeconds(0.25f);
            }

            Use(id, "release");
        }

        /// <summary>
        /// Every role checks the same single proposal.
        /// </summary>
        bool Is(ProposalState state) =>
            Logic.Runtime.Advisor.State("ouvrir_empreinte") == state;

        System.Collections.IEnumerator Start()
        {
            // Each role first waits for the local player, the chapter logic and the expected
            // floor.
            yield return Until(() => Player != null && Logic != null &&
                Logic.Ready && Logic.FloorId == "N-7",
                "ready");

            if (failed)
                yield break;

            // A late joiner only checks that the state it received already holds the cancelled
            // proposal and the delegated security vote from the earlier run.
            if (role == "late")
            {
                yield return Until(() =>
                    Is(ProposalState.Cancelled) &&
                    Logic.Get("advisor.security") == 1,
                    "late snapshot");

                if (!failed)
                    Debug.Log("ADVISOR_PASS late");

                yield break;
            }

            Debug.Log("ADVISOR_READY " + role);

            if (role == "host")
            {
                // Two connected clients means the host's own client plus one remote client.
                yield return Until(() =>
                    Net.ConnectedClients.Count == 2, "two players");

                if (failed)
                    yield break;

                // The client sets this value by reading the schema at the start of its script, so
                // seeing it here shows that its scene is loaded and its requests reach the host.
                yield return Until(() =>
                    Logic.Get("schema_collecteur.read") == 1,
                    "client scene and RPC ready");

                if (failed)
                    yield break;

                // Places players side by side: client id 0 goes to x 3 and client id 1 to x 3.8,
                // both at z -13.2.
                foreach (var client in Net.ConnectedClients.Values)
                    client.PlayerObject
                        .GetComponent<NetworkPlayer>()
                        .ChapterTeleport(new Vector3(
                            3 + (client.ClientId % 2) * .8f,
                            .1f, -13.2f));

                yield return new WaitForSeconds(1);

                // The device id is built from a runtime value, so a target of 2 uses collecteur_2.
                int target = Logic.Get("vanne_cible");
                Logic.HostUse(
                    "collecteur_" + target, "set", 0);

                // Warning comes only after the client's full accept hold, so this step waits on
                // the client script.
                yield return Until(() =>
                    Is(ProposalState.Warning),
                    "client accepted after holding");

                if (failed)
                    yield break;

                // The host cancels at the station, and the client waits to see this as Cancelled.
                Use("poste_egide", "cancel");

                yield return Until(() =>
                    Is(ProposalState.Cancelled), "host cancellation");

                if (failed)
                    yield break;

                // After cancellation, this door must still be closed.
                if (Logic.Get("porte_accident.open") != 0)
                {
                    Debug.LogError(
                        "ADVISOR_FAIL door opened before notice");
                    yield break;
                }

                // Same layout at z 7.2, which meets the client's wait for z above 5.
                foreach (var client in Net.ConnectedClients.Values)
                    client.PlayerObject
                        .GetComponent<NetworkPlayer>()
                        .ChapterTeleport(new Vector3(
                            3 + (client.ClientId % 2) * .8f,
                            .1f, 7.2f));

                yield return new WaitForSeconds(1);

                // The host votes alone first. With two players present, one vote is a minority, so
                // delegation must not happen yet.
                yield return Hold(
                    "confiance_sas", "security", 1);

                if (Logic.Get("advisor.security") != 0)
                {
                    Debug.LogError(
                        "ADVISOR_FAIL minority delegated");
                    yield break;
                }

                // Passes once the client's vote joins the host's.
                yield return Until(() =>
                    Logic.Get("advisor.security") == 1,
                    "majority delegated");

                if (failed)
                    yield break;

                Debug.Log("ADVISOR_DELEGATED");

                // Keeps the host running until a third, late client has connected.
                yield return Until(() =>
                    Net.ConnectedClients.Count == 3,
                    "late joined");

                if (failed)
                    yield break;
            }
            else
            {
                // Starts the exchange that the host waits on in its "client scene and RPC ready"
                // step.
                Use("schema_collecteur", "read");

                yield return Until(() => Is(ProposalState.Offered),
                    "offer replicated");

                if (failed)
                    yield break;

                // Waits for the host's teleport. From x 3.8, z -13.2, the XZ distance to (3, -12)
                // is about 1.44, which is inside 2.2.
                yield return Until(() =>
                    Vector2.Distance(new Vector2(
                        Player.transform.position.x,
                        Player.transform.position.z),
                        new Vector2(3, -12)) < 2.2f,
                    "at proposal station");

                if (failed)
                    yield break;

                // A 0.5 s press must not accept, so the proposal has to still be Offered after
                // release.
                Use("poste_egide", "accept");
                yield return new WaitForSeconds(.5f);
                Use("poste_egide", "release");

                if (!Is(ProposalState.Offered))
                {
                    Debug.LogError(
                        "ADVISOR_FAIL short hold accepted");
                    yield break;
                }

                // The full hold should accept. The host is waiting for Warning before it cancels.
                yield return Hold("poste_egide", "accept");

                // The host cancels once it sees Warning, and this waits for that state to arrive.
                yield return Until(
                    () => Is(ProposalState.Cancelled),
                    "cancellation replicated");

                if (failed)
                    yield break;

                yield return Until(() =>
                    Player.transform.position.z > 5,
                    "at access console");

                if (failed)
                    yield break;

                // The 6 s pause leaves time for the host's 1 s wait, its 4 s hold and its
                // lone-vote check before this vote begins.
                yield return new WaitForSeconds(6);

                yield return Hold(
                    "confiance_sas", "security", 1);

                // A second vote matching the host's makes a majority, so delegation should now
                // show on this side too.
                yield return Until(() =>
                    Logic.Get("advisor.security") == 1,
                    "delegation replicated");

                if (failed)
                    yield break;
            }

            Debug.Log("ADVISOR_PASS " + role);
        }
    }
}
