using System.Collections.Generic;
using System.Linq;
using Submersion.Model;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Submersion
{
    public sealed class PlayerSurvival : NetworkBehaviour
    {
        internal static readonly List<PlayerSurvival> All = new();
        public readonly NetworkVariable<int> Air = new(SurvivalState.MaxAir);
        public readonly NetworkVariable<int> RescueProgress = new();
        public readonly NetworkVariable<int> EmergencyProgress = new();
        public readonly NetworkVariable<bool> Downed = new();
        /// <summary>
        /// ulong.MaxValue means no one is dragging this diver.
        /// </summary>
        public readonly NetworkVariable<ulong> DraggedBy = new(ulong.MaxValue);
        public readonly NetworkVariable<int> Dose = new();
        private readonly DoseMeter dose = new();
        public readonly NetworkVariable<int> Cold = new();
        private readonly ColdMeter cold = new();
        internal readonly SurvivalState Model = new();
        private readonly ShockMeter shock = new();
        private readonly Dictionary<ulong, (NetworkPlayer player, float t)> helpers = new();
        private readonly Dictionary<ulong, (NetworkPlayer player, float t)> donors = new();
        private float emergencyAt = -10f;
        private float nextEmergency;
        private NetworkPlayer player;
        /// <summary>
        /// The slot is the client id modulo 4, so client 5 maps to slot 1.
        /// </summary>
        private string Name => Crew.Short((int)(OwnerClientId % 4));
        private void OnEnable() { All.Add(this); }
        private void OnDisable() { All.Remove(this); }

        private void LateUpdate()
        {
            if (!IsServer || !IsSpawned || DraggedBy.Value == ulong.MaxValue) return;
            NetworkObject dragger;
            if (!(Downed.Value && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(DraggedBy.Value, out dragger) &&
                dragger != null && dragger.TryGetComponent(out NetworkPlayer other) && other.CanAct &&
                Vector3.Distance(other.transform.position,transform.position)<8f))
                DraggedBy.Value = ulong.MaxValue;
        }

        internal void TestDown()
        {
            if (!IsServer || Model.Downed)
                return;
            Model.Downed = true;
            OnDown();
            Publish();
        }

        internal void ServerCold(double seconds, int level, bool warm, bool huddled)
        {
            if (!IsServer) return;
            cold.Tick(seconds, level, warm, huddled);
            // Values are rounded to whole numbers and written only when they change.
            var percent = (int)System.Math.Round(cold.Value);
            if (Cold.Value != percent) Cold.Value = percent;
        }
        internal void ServerDose(double seconds, bool exposed, bool shower)
        {
            if (!IsServer) return;
            if (shower)
                dose.Shower();
            else if (!Model.Downed && dose.Tick(seconds, exposed, DoseMeter.Rate))
            {
                Model.Downed = true;
                Note("dose_max", Name);
                OnDown();
                Publish();
            }
            var doseWhole = (int)System.Math.Round(dose.Value);
            if (Dose.Value != doseWhole) Dose.Value = doseWhole;
        }
        internal void ServerShock(double seconds, bool contact, Vector3 source)
        {
            if (!IsServer) return;
            if (Model.Downed)
            {
                // The meter is cleared while downed, so built-up charge does not carry past the
                // downing.
                shock.Reset();
                return;
            }
            var result = shock.Tick(seconds, contact);
            if (result == ShockResult.None) return;
            Note("flag", "decharge");
            if (result == ShockResult.Shock)
            {
                player.Shock(source);
                // A shock costs 15 air, floored at 0; the diver goes down only when air reaches 0.
                Model.Air = System.Math.Max(0, Model.Air -15);
                if (Model.Air>0) { Publish(); return; }
            }
            // Any result other than a plain shock downs the diver directly.
            Model.Downed = true;
            OnDown();
            Publish();
        }
        public static bool CanShare(PlayerSurvival donor, PlayerSurvival receiver)
            => donor != null && receiver != null && donor != receiver && !donor.Downed.Value &&
               receiver.Air.Value < 56 && donor.Air.Value > receiver.Air.Value + 15;
        public void ShareFrom(NetworkPlayer donor)
        {
            if (!IsServer || donor == player || Downed.Value || !donor.CanAct || !donor.CanReach(NetworkObject)) return;
            donors[donor.OwnerClientId] = (donor, Time.unscaledTime);
        }
        private void Awake() { player = GetComponent<NetworkPlayer>(); }
        public void Help(NetworkPlayer helper, bool working)
        {
            if (!IsServer) return;
            // The old entry is removed first, so a call with working false ends this helper's help
            // at once.
            helpers.Remove(helper.OwnerClientId);
            if (working && Downed.Value && helper != player && helper.CanAct && helper.CanReach(NetworkObject))
                helpers[helper.OwnerClientId] = (helper, Time.unscaledTime);
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        public void EmergencyRpc(bool working)
        {
            // A false call clears the window; a true call is taken at most once per 0.1 s, and
            // only while downed.
            if (!working) emergencyAt = -10f;
            else if (Time.unscaledTime >= nextEmergency)
            {
                if (!Downed.Value) return;
                nextEmergency = Time.unscaledTime + 0.1f;
                emergencyAt = Time.unscaledTime;
            }
        }
        internal void ServerTick(bool danger, bool hold = false)
        {
            if (!IsServer) return;
            var helpingNow = false;
            // A helper counts only if it asked within the last 0.6 s and can still act and reach
            // this diver.
            foreach (var helping in helpers.Values)
                if (Time.unscaledTime - helping.t <= 0.6f &&
                    helping.player != null && helping.player.IsSpawned && helping.player.CanAct &&
                    helping.player.CanReach(NetworkObject)) helpingNow = true;
            // Donor entries are never removed here; an entry is skipped once its last request is
            // over 0.6 s old.
            foreach (var gift in donors.Values)
            {
                if (gift.player == null || !gift.player.IsSpawned || Time.unscaledTime - gift.t > 0.6f ||
                    !gift.player.CanReach(NetworkObject)) continue;
                var other = gift.player.GetComponent<PlayerSurvival>();
                // Air moves only while the donor has more than 10 over the receiver, and never to
                // a downed receiver.
                if (other.Model.Air > Model.Air + 10 && !Model.Downed)
                {
                    // The transfer is the donor's kit share units, or 3 without a kit, capped so
                    // the receiver never passes 80 air; at 78 air only 2 move.
                    var move = System.Math.Min(gift.player.TryGetComponent(out PlayerKit giveKit) ? SpecialtyTools.ShareUnits(giveKit.Kit) : 3, SurvivalState.MaxAir - Model.Air);
                    other.Model.Air -= move; Model.Air += move;
                    other.Publish();
                }
            }
            // The state before the tick is kept so only a change into or out of downed raises
            // notes and feats.
            var wasDown = Model.Downed;
            // The emergency window is open for 0.6 s after the last accepted request.
            var revived = Model.Tick(danger, helpingNow, Time.unscaledTime - emergencyAt <= 0.6f, hold: hold);
            // A frozen diver who is not downed is held at no more than 25 air.
            if (cold.Frozen && !Model.Downed && Model.Air > ColdMeter.FrozenAir) Model.Air = ColdMeter.FrozenAir;
            if (!wasDown && Model.Downed) OnDown();
            else if (wasDown && !Model.Downed)
            {
                // A true return from the tick is reported as an emergency recovery, and the diver
                // is moved to spawn.
                if (revived) Note("emergency", Name);
                else
                {
                    string rescuer = null;
                    foreach (var helping in helpers.Values)
                        if (helping.player != null && Time.unscaledTime - helping.t <= 0.6f)
                        {
                            helping.player.AddFeat(NetworkPlayer.Feat.Revive);
                            if (rescuer == null) ChapterNet.Instance?.Tally.Revived((int)(helping.player.OwnerClientId%4));
                            rescuer ??= Crew.Short((int)(helping.player.OwnerClientId % 4));
                        }
                    Note("revive", Name, rescuer ?? "");
                }
            }
            if (revived) player.ChapterTeleport(ChapterFlow.SpawnPosition((int)(player.OwnerClientId % 4)));
            Publish();
        }
        private void OnDown()
        {
            player.AddFeat(NetworkPlayer.Feat.Down);
            ChapterNet.Instance?.Tally.Downed((int)(OwnerClientId % 4));
            Note("down", Name);
        }
        private static void Note(string name, params string[] args)
        {
            if (ChapterNet.Instance != null) ChapterNet.Instance.Runtime?.Note(name, args);
        }
        internal void Publish()
        {
            Air.Value = Model.Air; Downed.Value = Model.Downed;
            RescueProgress.Value = Model.Rescue; EmergencyProgress.Value = Model.Recovery;
        }
        public void ResetState()
        {
            if (!IsServer) return;
            Model.Reset();
            shock.Reset();
            cold.Reset();
            Cold.Value = 0;
            dose.Shower(); Dose.Value = 0;
            helpers.Clear(); donors.Clear(); emergencyAt = -10f; nextEmergency = 0;
            Publish();
        }
    }
}
