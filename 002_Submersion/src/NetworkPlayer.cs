using System;
using Submersion.Model;
using Submersion.Model.Puzzles;
using UnityEngine;
#if UNITY_PIPELINE_URP
using UnityEngine.Rendering;
#endif
using UnityEngine.InputSystem;
using Unity.Netcode;
using Unity.Collections;

namespace Submersion {

/// <summary>Joueur d'une chambre Unity Multiplayer suivant la même esthétique que la prestation solo.</summary>
[RequireComponent(typeof(CharacterController))]
public sealed class NetworkPlayer : NetworkBehaviour {
    /// <summary>Progrès de chapitre partagés : les messages Unity Multiplayer sont privés par joueur.</summary>
    public enum Feat { Revive, Down, Read, Door, Key, Hint }
    public bool PingActive => IsSpawned && PingUntil.Value > NetworkManager.ServerTime.Time;
    public int FeatCount(Feat f) => (Feats.Value >> ((int)f * 4)) & 15;
    public void AddFeat(Feat f) { if (IsServer && FeatCount(f) < 15) Feats.Value += 1 << ((int)f * 4); }
    public bool CanAct => survival == null || !survival.Downed.Value;
    public Vector3 HandPosition => transform.TransformPoint(new Vector3(0.45f, 1.2f, 0.65f));
    public string Prompt { get; private set; }
    public NetworkObject Focus { get; private set; }
    public string Feedback { get; private set; }
    public float FeedbackUntil { get; private set; }
    public bool Swimming { get; private set; }

    private PlayerSurvival survival;
    private float nextRescue, nextServerRescue;
    private ulong helping = ulong.MaxValue;
    private bool recovering;
    private CharacterController controller;
    private ThirdPersonCamera follow;
    private float verticalSpeed;
    public const float HeadHeight = 1.6f;
    private bool swimUp, swimDown;
    internal bool TestDive, TestClimb;
    private readonly HoldToggle emergencyLatch = new HoldToggle();
    private readonly HoldToggle aidLatch = new HoldToggle();
    private float nextAction, nextPush, nextPing;
    internal bool AutomatedInput;
    private float helpHeldSince;
    private bool countdownSent;
    private float stunnedUntil;
    private Vector3 knockback;
    private float nextServerPush;
    public const float DragFactor = 0.6f;

    private void Awake() {
        controller = GetComponent<CharacterController>();
        survival = GetComponent<PlayerSurvival>();
        if (GetComponent<WaterWake>() == null) gameObject.AddComponent<WaterWake>();
    }

    public readonly NetworkList<ulong> Inventory = new NetworkList<ulong>();
    public readonly NetworkVariable<int> SelectedSlot = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<Vector3> PingPosition = new NetworkVariable<Vector3>(Vector3.zero,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<double> PingUntil = new NetworkVariable<double>(0d,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<byte> Gesture = new NetworkVariable<byte>(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString128Bytes> Look = new NetworkVariable<FixedString128Bytes>(default,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<int> Feats = new NetworkVariable<int>(0,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    public override void OnNetworkSpawn() {
        if (IsServer) for (int i = 0; i < CoopRules.Capacity; i++) Inventory.Add(ulong.MaxValue);
        var palette = new [] { new Color(0.98f, .61f, .18f), new Color(.15f, .8f, .8f), new Color(.75f, .42f, .85f), new Color(.45f, .8f, .4f) };
        GetComponent<CrewAppearance>()?.SetColour(palette[(int)(OwnerClientId % 4)]);
        (GetComponent<CrewCosmetics>() ?? gameObject.AddComponent<CrewCosmetics>()).Init(this, palette[(int)(OwnerClientId % 4)]);
        if (!IsOwner) return;
        Look.Value = new FixedString128Bytes(CosmeticsStore.Profile.Look(CosmeticsStore.Catalog));
        follow = Camera.main.GetComponent<ThirdPersonCamera>();
        follow.Follow(this);
    }

    private void Update() {
        if (!IsSpawned || !IsOwner) return;
        if (FollowDragger()) return;
        if (ChapterFlow.Instance != null && ChapterFlow.Instance.DriveLocalPlayer(this)) return;
        if (AutomatedInput) return;
        bool active = !SessionController.Instance.MenuOpen && !ChapterInteraction.BlocksInput && !ChapterNet.NotebookOpen && CanAct && Keyboard.current != null;
        var k = Keyboard.current;
        Vector2 v = Vector2.zero;
        if (active) { v.x = (Controls.Held(Act.Right) ? 1 : 0) - (Controls.Held(Act.Left) ? 1 : 0); v.y = (Controls.Held(Act.Forward) ? 1 : 0) - (Controls.Held(Act.Back) ? 1 : 0); }
        swimUp = active && Controls.Held(Act.Jump);
        swimDown = TestDive || (active && Controls.Held(Act.Dive));
        Move(v, active && Controls.Held(Act.Run), active && Controls.Pressed(Act.Jump), follow != null ? follow.Yaw : 0f);
        FindFocus();
        if (Dragging) Prompt = string.Format(Loc.L("{0}  ·  Lâcher l'équipier (vous le tirez : 60 % de vitesse)"), Controls.Display(Act.Drop));
        bool wantsRescue = emergencyLatch.Update(Controls.Pressed(Act.Emergency), Controls.Held(Act.Emergency), GameSettings.HoldToggle)
            && !CanAct && !SessionController.Instance.MenuOpen && k != null;
        if (CanAct) emergencyLatch.Reset();
        bool focusDowned = active && Focus != null && Focus.TryGetComponent(out PlayerSurvival targetSurvival) && targetSurvival.Downed.Value;
        bool wantsAid = focusDowned && aidLatch.Update(Controls.Pressed(Act.Interact), Controls.Held(Act.Interact), GameSettings.HoldToggle);
        if (!focusDowned) aidLatch.Reset();
        bool wantsShare = active && Focus != null && Focus.TryGetComponent(out PlayerSurvival teammate)
            && !teammate.Downed.Value && PlayerSurvival.CanShare(survival, teammate);
        wantsShare = Controls.Holding("air", Act.Interact, wantsShare ? Focus : null);
        if (Time.unscaledTime >= nextRescue) {
            nextRescue = Time.unscaledTime + 0.2f;
            if (wantsRescue) survival.EmergencyRpc(true);
            if (wantsAid) { helping = Focus.NetworkObjectId; RescueRpc(helping, true); }
            if (wantsShare) ShareAirRpc(Focus.NetworkObjectId);
        }
        if (!wantsRescue && recovering) survival.EmergencyRpc(false);
        if (!wantsAid && helping != ulong.MaxValue) { RescueRpc(helping, false); helping = ulong.MaxValue; }
        recovering = wantsRescue;
        if (!CanAct && !SessionController.Instance.MenuOpen && Controls.Pressed(Act.Help)) PingRpc(ulong.MaxValue);
        if (!active) return;
        if (Controls.Pressed(Act.Help)) { helpHeldSince = Time.unscaledTime; countdownSent = false; }
        if (Controls.Held(Act.Help) && !countdownSent && helpHeldSince > 0f && Time.unscaledTime - helpHeldSince >= 1f) { countdownSent = true; CountdownRpc(); }
        if (Controls.Released(Act.Help) && helpHeldSince > 0f) {
            if (!countdownSent) PingRpc(Focus != null ? Focus.NetworkObjectId : ulong.MaxValue);
            helpHeldSince = 0f;
        }
        if (Controls.Pressed(Act.Interact) && Focus != null) InteractRpc(Focus.NetworkObjectId);
        if (Controls.Pressed(Act.Hint) && ChapterNet.Instance != null) ChapterNet.Instance.AskHint();
        if (Controls.Pressed(Act.Slot1)) SelectRpc(0);
        if (Controls.Pressed(Act.Slot2)) SelectRpc(1);
        if (Controls.Pressed(Act.Slot3)) SelectRpc(2);
        // 4..9, puis 0 : cases suivantes de l'inventaire.
        if (k != null) {
            var digits = new [] { (k.digit4Key, k.numpad4Key), (k.digit5Key, k.numpad5Key), (k.digit6Key, k.numpad6Key),
                (k.digit7Key, k.numpad7Key), (k.digit8Key, k.numpad8Key), (k.digit9Key, k.numpad9Key),
                (k.digit0Key, k.numpad0Key) };
            for (int n = 0; n < digits.Length && 3 + n < Inventory.Count; n++)
                if (digits[n].Item1.wasPressedThisFrame || digits[n].Item2.wasPressedThisFrame) SelectRpc(3 + n);
        }
        if (Mouse.current != null) {
            float wheel = Mouse.current.scroll.ReadValue().y;
            if (wheel != 0f) SelectRpc(((SelectedSlot.Value + (wheel < 0f ? 1 : -1)) % Inventory.Count + Inventory.Count) % Inventory.Count);
        }
        if (Controls.Pressed(Act.Drop)) {
            if (Dragging) DragRpc(ulong.MaxValue);
            else if (Focus != null && Focus.TryGetComponent(out PlayerSurvival selected) && selected.Downed.Value) DragRpc(Focus.NetworkObjectId);
            else DropRpc(false);
        }
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) DropRpc(true);
    }

    public bool Stunned => Time.unscaledTime < stunnedUntil;

    internal void Shock(Vector3 source) {
        if (!IsServer) return;
        Vector3 away = transform.position - source;
        away.y = 0f;
        if (away.sqrMagnitude < 0.01f) away = -transform.forward;
        ShockRpc(away.normalized);
    }

    [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
    private void ShockRpc(Vector3 away) {
        stunnedUntil = Time.unscaledTime + 1.5f;
        knockback = away * 5f;
        Feedback = "SOUS TENSION !";
        FeedbackUntil = Time.unscaledTime + 2f;
    }

    public void Move(Vector2 input, bool sprint, bool jump, float yaw) {
        if (!IsOwner || !CoopRules.Finite(new Vector3(input.x, input.y, yaw))) return;
        if (!CanAct || Stunned) { input = Vector2.zero; jump = false; }
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        float surface = ChapterNet.Instance != null ? ChapterNet.Instance.SurfaceAt(transform.position) : float.NaN;
        Swimming = !float.IsNaN(surface) && surface - transform.position.y > 1.05f;
        if (Swimming) {
            float buoyant = surface - HeadHeight + 0.15f;
            float wanted = swimUp && CanAct ? 2.4f : (swimDown || TestDive) && CanAct ? -2.2f
                : Mathf.Clamp((buoyant - transform.position.y) * 2.5f, -1.2f, 1.2f);
            verticalSpeed = Mathf.MoveTowards(verticalSpeed, wanted, 8f * Time.deltaTime);
        } else {
            if (controller.isGrounded && verticalSpeed < 0f) verticalSpeed = -2f;
            if (controller.isGrounded && jump) verticalSpeed = 6f;
            verticalSpeed = Mathf.Max(-25f, verticalSpeed - 18f * Time.deltaTime);
        }
        int coldLevel = survival != null ? survival.Cold.Value : 0;
        if (coldLevel >= ColdMeter.Max) sprint = false;
        Vector3 v = transform.TransformDirection(new Vector3(input.x, 0f, input.y).normalized) * (sprint && !Dragging ? 7f : 4.5f);
        if (coldLevel >= ColdMeter.Slow) v *= 0.8f;
        if (Swimming) v *= 0.55f;
        if (Dragging) v *= DragFactor;
        else if (!float.IsNaN(surface)) v *= Mathf.Lerp(1f, DragFactor, Mathf.Clamp01((surface - transform.position.y) / 1.05f));
        v += knockback;
        knockback = Vector3.MoveTowards(knockback, Vector3.zero, 16f * Time.deltaTime);
        controller.Move((v + Vector3.up * verticalSpeed) * Time.deltaTime);
        if (transform.position.y < -10f) { controller.enabled = false; transform.position = CoopRules.SpawnPosition((int)(OwnerClientId % 4)); controller.enabled = true; verticalSpeed = 0f; }
    }

    private void FindFocus() {
        Focus = null;
        Prompt = string.Empty;
        if (Camera.main == null) return;
        RaycastHit[] hits = Physics.RaycastAll(Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f)), 10f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits) {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            NetworkObject obj = hit.collider.GetComponentInParent<NetworkObject>();
            if (obj != null && CanReach(obj)) SetFocus(obj);
            break;
        }
        // Cône d'assistance : objets proches devant le joueur.
        if (Focus != null) return;
        float best = 3.24f;
        foreach (NetworkObject obj in NetworkManager.SpawnManager.SpawnedObjects.Values) {
            if (obj == NetworkObject) continue;
            Vector3 offset = obj.transform.position - transform.position;
            offset.y = 0f;
            float d = offset.sqrMagnitude;
            if (d >= best || Vector3.Dot(transform.forward, offset.normalized) < 0.2f) continue;
            if (CanReach(obj) && SetFocus(obj)) best = d;
        }
    }

    /// <returns>Cible acceptée : elle masque toute cible plus lointaine.</returns>
    private bool SetFocus(NetworkObject target) {
        string prompt = null;
        NetworkItem item;
        if (target.TryGetComponent(out item) && item.Portable && item.Holder.Value == ulong.MaxValue)
            prompt = "Prendre " + item.Label;
        else if (target.TryGetComponent(out PlayerSurvival wounded) && wounded.Downed.Value)
            prompt = string.Format(Loc.L("Maintenir E · Réanimer {0} %"), wounded.RescueProgress.Value * 100 / SurvivalState.RescueRequired) + (wounded.DraggedBy.Value == ulong.MaxValue ? string.Format(Loc.L("   ·   {0} : le tirer"), Controls.Display(Act.Drop)) : "");
        else if (target.TryGetComponent(out PlayerSurvival teammate) && PlayerSurvival.CanShare(survival, teammate))
            prompt = string.Format(Loc.L("Maintenir E · Partager ton air (équipier à {0} %)"), teammate.Air.Value * 100 / SurvivalState.MaxAir);
        if (prompt == null) return false;
        Prompt = "E  ·  " + prompt;
        Focus = target;
        return true;
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void RescueRpc(ulong targetId, bool working) {
        if (working && Time.unscaledTime < nextServerRescue) return;
        if (working) nextServerRescue = Time.unscaledTime + 0.1f;
        if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj) && obj.TryGetComponent(out PlayerSurvival target))
            target.Help(this, working);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void ShareAirRpc(ulong targetId) {
        if (!CanAct || Time.unscaledTime < nextServerRescue) return;
        nextServerRescue = Time.unscaledTime + 0.1f;
        if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj) && obj.TryGetComponent(out PlayerSurvival target))
            target.ShareFrom(this);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void PingRpc(ulong targetId) {
        if (Time.unscaledTime < nextPing) return;
        nextPing = Time.unscaledTime + 2f;
        Vector3 point = transform.position;
        if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj) && CanReach(obj)) point = obj.transform.position;
        PingPosition.Value = point;
        PingUntil.Value = NetworkManager.ServerTime.Time + 8d;
        Debug.Log($"CHAPTER_PING {OwnerClientId} {point}");
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void CountdownRpc() {
        if (ChapterNet.Instance != null) ChapterNet.Instance.HostCountdown((int)(OwnerClientId % 4));
    }

    /// <summary>Valide la portée contre le collisionneur le plus proche, pas l'origine souvent centrale de l'objet.</summary>
    public bool CanReach(NetworkObject target) {
        Vector3 eye = transform.position + Vector3.up * 1.2f;
        Collider collider = target.GetComponentInChildren<Collider>();
        if (collider == null) return false;
        Vector3 point = collider.ClosestPoint(eye);
        if (!CoopRules.InReach(eye, point)) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(eye, point - eye, Vector3.Distance(eye, point), ~0, QueryTriggerInteraction.Ignore))
            if (Blocks(hit, target)) return false;
        return true;
    }

    /// <summary>Premier élément bloquant ; null si la cible est atteignable.</summary>
    internal string ReachBlocker(NetworkObject target) {
        Vector3 eye = transform.position + Vector3.up * 1.2f;
        Collider collider = target.GetComponentInChildren<Collider>();
        if (collider == null) return "sans collisionneur";
        Vector3 point = collider.ClosestPoint(eye);
        float distance = Vector3.Distance(eye, point);
        if (!CoopRules.InReach(eye, point)) return string.Format("trop loin ({0:0.00} m)", distance);
        foreach (RaycastHit hit in Physics.RaycastAll(eye, point - eye, distance, ~0, QueryTriggerInteraction.Ignore))
            if (Blocks(hit, target)) return hit.collider.name + " (" + hit.transform.root.name + ")";
        return null;
    }

    private bool Blocks(RaycastHit hit, NetworkObject target) {
        if (hit.transform.IsChildOf(transform) || hit.transform.IsChildOf(target.transform)) return false;
        // Les objets transportables ne bloquent pas la portée.
        NetworkItem portable = hit.collider.GetComponentInParent<NetworkItem>();
        return portable == null || !portable.Portable;
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void InteractRpc(ulong targetId) {
        if (!CanAct) return;
        if (Time.unscaledTime < nextAction) return;
        nextAction = Time.unscaledTime + 0.15f;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj) || !CanReach(obj)) { FeedbackRpc("Approche-toi de l'objet."); return; }
        if (!obj.TryGetComponent(out NetworkItem item) || !item.Portable || item.Holder.Value != ulong.MaxValue) return;
        int slot = CoopRules.FreeSlot(Inventory.Count, i => Inventory[i]);
        if (slot < 0) { FeedbackRpc("Inventaire plein : pose un objet avec G."); return; }
        item.Take(this, slot);
        Inventory[slot] = item.NetworkObjectId;
        SelectedSlot.Value = slot;
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void SelectRpc(int slot) {
        if (slot >= 0 && slot < Inventory.Count) SelectedSlot.Value = slot;
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void DropRpc(bool thrown) {
        if (!CanAct) return;
        if (Time.unscaledTime < nextAction) return;
        nextAction = Time.unscaledTime + 0.15f;
        int slot = SelectedSlot.Value;
        if (slot < 0 || slot >= Inventory.Count || Inventory[slot] == ulong.MaxValue) return;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Inventory[slot], out NetworkObject obj)) { Inventory[slot] = ulong.MaxValue; return; }
        NetworkItem item = obj.GetComponent<NetworkItem>();
        if (item == null || item.Holder.Value != NetworkObjectId) return;
        Vector3 at = transform.position + Vector3.up * 1.15f + transform.forward * 1.1f;
        if (Physics.CheckSphere(at, 0.4f, 256, QueryTriggerInteraction.Ignore)
                || Physics.Linecast(transform.position + Vector3.up * 1.15f, at, 256, QueryTriggerInteraction.Ignore))
        { FeedbackRpc("Pas assez de place pour poser cet objet."); return; }
        Inventory[slot] = ulong.MaxValue;
        item.Release(at, thrown ? transform.forward * 6f + Vector3.up * 2f : Vector3.zero);
    }

    private void OnControllerColliderHit(ControllerColliderHit hit) {
        if (!IsSpawned || !IsOwner || Time.unscaledTime < nextPush) return;
        NetworkItem item = hit.collider.GetComponentInParent<NetworkItem>();
        if (item == null) return;
        nextPush = Time.unscaledTime + 0.2f;
        PushRpc(item.NetworkObjectId);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void PushRpc(ulong itemId) {
        if (!CanAct) return;
        if (Time.unscaledTime < nextServerPush) return;
        nextServerPush = Time.unscaledTime + 0.2f;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(itemId, out NetworkObject obj) || !CanReach(obj)) return;
        if (!obj.TryGetComponent(out NetworkItem item)) return;
        Vector3 axis = obj.transform.position - transform.position;
        axis.y = 0f;
        item.Push(axis.normalized);
    }

    [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
    private void FeedbackRpc(string text) {
        Feedback = text;
        FeedbackUntil = Time.unscaledTime + 2.5f;
    }

    public bool TryConsumeFuse() => TryConsume(ItemKind.Fuse);

    public bool Carries(string id) {
        if (string.IsNullOrEmpty(id) || NetworkManager == null || NetworkManager.SpawnManager == null) return false;
        foreach (ulong held in Inventory)
            if (held != ulong.MaxValue && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(held, out NetworkObject obj)
                    && obj.TryGetComponent(out NetworkItem item) && item.Id == id) return true;
        return false;
    }

    /// <summary>Consomme d'abord l'objet de la case sélectionnée, puis celui des autres cases.</summary>
    public bool TryConsumeItem(string id) {
        if (!IsServer || string.IsNullOrEmpty(id)) return false;
        int selected = SelectedSlot.Value;
        for (int pass = 0; pass < 2; pass++)
            for (int slot = 0; slot < Inventory.Count; slot++)
                if ((pass == 0) == (slot == selected) && Inventory[slot] != ulong.MaxValue
                        && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Inventory[slot], out NetworkObject obj)
                        && obj.TryGetComponent(out NetworkItem item) && item.Id == id) {
                    Inventory[slot] = ulong.MaxValue;
                    obj.Despawn(true);
                    return true;
                }
        return false;
    }

    public bool TryConvertItem(string from, string to) {
        if (!IsServer || string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to)) return false;
        int selected = SelectedSlot.Value;
        for (int pass = 0; pass < 2; pass++)
            for (int slot = 0; slot < Inventory.Count; slot++)
                if ((pass == 0) == (slot == selected) && Inventory[slot] != ulong.MaxValue
                        && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Inventory[slot], out NetworkObject obj)
                        && obj.TryGetComponent(out NetworkItem item) && item.Id == from) {
                    item.ItemId.Value = new FixedString32Bytes(to);
                    return true;
                }
        return false;
    }

    public bool TryConsume(ItemKind kind) {
        if (!IsServer) return false;
        int selected = SelectedSlot.Value;
        for (int pass = 0; pass < 2; pass++)
            for (int slot = 0; slot < Inventory.Count; slot++)
                if ((pass == 0) == (slot == selected) && Inventory[slot] != ulong.MaxValue
                        && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Inventory[slot], out NetworkObject obj)
                        && obj.TryGetComponent(out NetworkItem item) && item.Portable && item.Kind == kind && item.Holder.Value == NetworkObjectId) {
                    Inventory[slot] = ulong.MaxValue;
                    obj.Despawn(true);
                    return true;
                }
        return false;
    }

    public int BadgeLevel() {
        int level = 0;
        foreach (ulong held in Inventory) {
            if (held == ulong.MaxValue || !NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(held, out NetworkObject obj)
                    || !obj.TryGetComponent(out NetworkItem item)) continue;
            int badge;
            switch (item.Kind) {
                case ItemKind.Badge1: badge = 1; break;
                case ItemKind.Badge2: badge = 2; break;
                case ItemKind.Badge3: badge = 3; break;
                default: badge = 0; break;
            }
            level = Mathf.Max(level, badge);
        }
        return level;
    }

    public bool Dragging {
        get {
            foreach (PlayerSurvival s in PlayerSurvival.All)
                if (s != null && s.IsSpawned && s.DraggedBy.Value == NetworkObjectId) return true;
            return false;
        }
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    public void DragRpc(ulong targetId) {
        foreach (PlayerSurvival s in PlayerSurvival.All)
            if (s != null && s.IsSpawned && s.DraggedBy.Value == NetworkObjectId) s.DraggedBy.Value = ulong.MaxValue;
        if (targetId == ulong.MaxValue || !CanAct) return;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(targetId, out NetworkObject obj) || obj == null || obj == NetworkObject) return;
        if (!obj.TryGetComponent(out PlayerSurvival wounded) || !wounded.Downed.Value || wounded.DraggedBy.Value != ulong.MaxValue || !CanReach(obj)) return;
        wounded.DraggedBy.Value = NetworkObjectId;
        Debug.Log($"CHAPTER_DRAG {OwnerClientId} tire {obj.OwnerClientId}");
    }

    /// <summary>Un joueur à terre tiré par un équipier suit son porteur.</summary>
    private bool FollowDragger() {
        if (survival == null || !survival.Downed.Value || survival.DraggedBy.Value == ulong.MaxValue) return false;
        if (!NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(survival.DraggedBy.Value, out NetworkObject dragger) || dragger == null) return false;
        Transform lead = dragger.transform;
        ChapterFlow flow = ChapterFlow.Instance;
        bool ascending = flow != null && flow.Phase.Value == ChapterFlow.Stage.Ascending
            && lead.position.y > flow.Floor.Value * ChapterFlow.FloorHeight + 0.6f && lead.position.y < (flow.Floor.Value + 1) * ChapterFlow.FloorHeight - 0.3f;
        Vector3 forward = lead.forward;
        forward.y = 0f;
        Vector3 goal = ascending ? lead.position - Vector3.up * 0.9f
            : lead.position - (forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward) * 0.85f;
        Vector3 next = Vector3.Distance(transform.position, goal) > 4f ? goal : Vector3.MoveTowards(transform.position, goal, 6f * Time.deltaTime);
        ChapterMoveLocal(next);
        return true;
    }

    internal void ChapterMoveLocal(Vector3 position) {
        if (!IsOwner) return;
        controller.enabled = false;
        transform.position = position;
        controller.enabled = true;
        verticalSpeed = 0f;
    }

    internal void ChapterTeleport(Vector3 position) {
        if (IsServer) ResetPositionRpc(position);
    }

    public void Use(int device, int action, int value = 0) {
        if (IsOwner) UseRpc(device, (byte)Mathf.Clamp(action, 0, 255), value);
    }

    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
    private void UseRpc(int device, byte action, int value) {
        ChapterNet net = ChapterNet.Instance;
        if (net == null || !net.Ready || !CanAct) return;
        PuzzleData data = net.Data;
        if (device < 0 || device >= data.Devices.Count) return;
        DeviceData target = data.Devices[device];
        string actionName = ChapterNet.ActionName(target, action);
        if (actionName == null) return;
        if (target.Type == "door" && actionName == "open") value = BadgeLevel();
        if (target.Type == "receptacle" && actionName == "insert" && net.Engine.Get(target.Id + ".present") == 0) {
            ItemKind? kind = ChapterNet.ItemOf(target.Text("item"));
            bool consumed = kind.HasValue ? TryConsume(kind.Value) : TryConsumeItem(target.Text("item"));
            if (!consumed) {
                Debug.Log($"CHAPTER_USE {OwnerClientId} {target.Id}.insert refusé : objet absent");
                return;
            }
        }
        var result = net.HostUse(target.Id, actionName, value, this);
        Debug.Log($"CHAPTER_USE {OwnerClientId} {target.Id}.{actionName}({value}) -> {result} @{net.FloorSeconds}s");
    }

    public void ResetForRound(Vector3 position) {
        if (!IsServer) return;
        for (int i = 0; i < Inventory.Count; i++) Inventory[i] = ulong.MaxValue;
        SelectedSlot.Value = 0;
        Feats.Value = 0;
        PingUntil.Value = 0d;
        survival?.ResetState();
        ResetPositionRpc(position);
    }

    [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
    private void ResetPositionRpc(Vector3 position) {
        controller.enabled = false;
        transform.SetPositionAndRotation(position, Quaternion.identity);
        controller.enabled = true;
        verticalSpeed = 0f;
        Feedback = string.Empty;
        nextAction = nextPush = 0f;
        if (follow != null) follow.Follow(this);
    }

    public override void OnNetworkDespawn() {
        if (!IsServer) return;
        for (int i = 0; i < Inventory.Count; i++)
            if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Inventory[i], out NetworkObject obj) && obj.TryGetComponent(out NetworkItem item))
                item.Release(transform.position + Vector3.up * (0.7f + i * 0.5f), Vector3.zero);
    }
}
}
