/*
 * Handles a networked physics item that players can pick up into a hand slot, carry, drop, throw
 * and push. The server alone changes Holder and Slot through Take and Release. Every peer reads
 * these variables each frame to pin the item to the holder's hand and hide it unless that slot is
 * selected. Once ItemId is set, ApplyCatalog pulls name, text, colour and model from the
 * ChapterNet catalogue, attaches a scaled model clone and repaints. A free item falling below y =
 * -8 returns to where it spawned, and one whose holder disappears is dropped where it was last
 * carried.
 */
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Submersion.Model.Puzzles;

namespace Submersion
{
    [RequireComponent(typeof(Rigidbody)), RequireComponent(typeof(NetworkObject))]
    public sealed class NetworkItem : NetworkBehaviour
    {
        public ItemKind Kind;
        public string Label = "Fusible";
        public bool Portable = true;
        public string Description { get; private set; } = "";
        /// <summary>Clé du texte associé à l'objet dans le catalogue, null sans texte.</summary>
        public string TextKey { get; private set; }
        // ulong.MaxValue : objet non tenu.
        public readonly NetworkVariable<ulong> Holder = new NetworkVariable<ulong>(ulong.MaxValue);
        // Emplacement de la main du joueur qui tient l'objet, -1 hors de toute main.
        public readonly NetworkVariable<int> Slot = new NetworkVariable<int>(-1);
        /// <summary>
        /// Catalogue identifier, empty until assigned; every change re-runs ApplyCatalog.
        /// </summary>
        public readonly NetworkVariable<FixedString32Bytes> ItemId = new NetworkVariable<FixedString32Bytes>();
        /// <summary>
        /// Stays false until a catalogue entry is found, so SetHighlight does nothing before that.
        /// </summary>
        bool catalogued;
        bool highlighted;
        // Modèle du catalogue cloné sous l'objet.
        GameObject model;
        // La teinte suit le drapeau "tint" du catalogue.
        bool tint;
        Rigidbody body;
        Collider[] colliders;
        Renderer[] renderers;
        /// <summary>
        /// Spawn position, used to reset an item that fell out of the level.
        /// </summary>
        Vector3 home;
        /// <summary>
        /// Refreshed every frame while held to 0.7 m above the holder, so a vanished holder's item
        /// lands near them.
        /// </summary>
        Vector3 lastSafeDrop;
        Color baseColour = Color.white;

        public string Id => ItemId.Value.ToString();
        public void SetHighlight(bool on) {
            // Skipping an unchanged state avoids rebuilding the property block every frame.
            if (!catalogued || highlighted == on) return;
            highlighted = on; Paint();
        }
        void Paint() {
            var block = new MaterialPropertyBlock();
            if (model != null) {
                // The model is tinted only when the catalogue asks, and then 75% of the way from
                // white to the item colour: red (1, 0, 0) gives (1, 0.25, 0.25).
                block.SetColor("_BaseColor", tint ? Color.Lerp(Color.white, baseColour, .75f) : Color.white);
                block.SetColor("_EmissionColor", highlighted ? new Color(.32f, .32f, .30f)
                    : new Color(.05f, .05f, .045f));
                foreach (var renderer in model.GetComponentsInChildren<Renderer>()) renderer.SetPropertyBlock(block);
                return;
            }
            var primitive = GetComponent<MeshRenderer>();
            if (primitive == null) return;
            // Without a model, emission derives from the item colour: highlighted (0.5, 0.2, 0.1)
            // becomes 1.4 times plus 0.25 grey, i.e. (0.95, 0.53, 0.39), otherwise 0.18 times.
            block.SetColor("_BaseColor", baseColour);
            block.SetColor("_EmissionColor", baseColour * (highlighted ? 1.4f : .18f)
                + (highlighted ? new Color(.25f, .25f, .25f) : Color.clear));
            primitive.SetPropertyBlock(block);
        }

        /// <summary>Clone le modèle généré, le pose à l'origine du parent, lui
        /// applique la taille du catalogue, ajuste la boîte de collision et
        /// masque le rendu primitif que le clone recouvre.</summary>
        void UseModel(GameObject source, double[] size) {
            // Only the first model is attached; later catalogue updates keep it.
            if (model != null || source == null) return;
            model = Instantiate(source);
            // At the origin with unit scale, the renderer bounds describe the model's own size and
            // offset.
            model.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            model.transform.localScale = Vector3.one;
            Bounds bounds = default; bool found = false;
            foreach (var renderer in model.GetComponentsInChildren<Renderer>())
                if (!found) { bounds = renderer.bounds; found = true; }
                else bounds.Encapsulate(renderer.bounds);
            // A model with no renderers is discarded and the primitive shape stays.
            if (!found) { Destroy(model); model = null; return; }
            // Taille manquante : envergure de 20 cm par défaut.
            float envelope = size == null ? .20f
                : Mathf.Max(.05f, Mathf.Max((float)size[0], Mathf.Max((float)size[1], (float)size[2])));
            // Maps the model's largest extent onto the largest catalogue dimension: size [0.3,
            // 0.1, 0.1] with 2-unit bounds gives scale 0.15; the 0.0001 floor prevents division by
            // zero for flat bounds.
            float scale = envelope / Mathf.Max(.0001f,
                Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            model.transform.localScale = Vector3.one * scale;
            // Passing false keeps the scale just set as the local scale under the item.
            model.transform.SetParent(transform, false);
            // Recentre le modèle sur le centre de ses bornes ; la boîte de
            // collision suit ce recentrage.
            model.transform.localPosition = -bounds.center * scale;
            // Children get the item's layer so layer-based checks treat the model like the item.
            foreach (var transformItem in model.GetComponentsInChildren<Transform>()) transformItem.gameObject.layer = gameObject.layer;
            if (TryGetComponent(out MeshRenderer cube)) cube.enabled = false;
            if (TryGetComponent(out BoxCollider collider)) {
                // Each box axis is at least 3 cm so very thin models still collide.
                collider.center = Vector3.zero; collider.size = Vector3.Max(bounds.size * scale, Vector3.one * .03f);
            }
            renderers = GetComponentsInChildren<Renderer>();
            // The hidden primitive is left out so LateUpdate never turns it back on.
            renderers = System.Array.FindAll(renderers, renderer => renderer != cube);
        }

        void Awake() {
            body = GetComponent<Rigidbody>();
            colliders = GetComponentsInChildren<Collider>();
            // Cached once here; UseModel replaces this list after attaching a model.
            renderers = GetComponentsInChildren<Renderer>();
        }
        public override void OnNetworkSpawn() {
            home = transform.position; lastSafeDrop = home;
            // Subscribing before the first call lets an ItemId that arrives after spawn still
            // apply the catalogue.
            ItemId.OnValueChanged += (_, __) => ApplyCatalog();
            ApplyCatalog();
        }
        void ApplyCatalog() {
            // Without an id or a ChapterNet instance, nothing happens until ItemId changes.
            if (ItemId.Value.IsEmpty || ChapterNet.Instance == null) return;
            ItemData item = ChapterNet.Instance.Item(Id);
            if (item == null) return;
            Label = item.Name; Description = item.Description ?? "";
            TextKey = item.Text;
            // An unparsable colour keeps the previous one, white by default.
            if (ColorUtility.TryParseHtmlString(item.Color, out Color colour)) baseColour = colour;
            catalogued = true; tint = item.Tint;
            UseModel(ChapterNet.Instance.ItemModel(item.Model), item.Size);
            Paint();
            // Sans modèle rendu, la forme "cylinder" remplace le maillage primitif.
            if (model == null && item.Shape == "cylinder"
                && TryGetComponent(out MeshFilter filter))
                filter.sharedMesh = Resources.GetBuiltinResource<Mesh>("Cylinder.fbx");
        }

        void FixedUpdate() {
            if (!IsSpawned) return;
            bool held = Holder.Value != ulong.MaxValue;
            // La physique ne tourne que sur le serveur, et jamais pour un objet tenu.
            body.isKinematic = !IsServer || held;
            foreach (var collider in colliders) collider.enabled = !held;
            // A free item below y = -8 is put back at its spawn point with no velocity.
            if (IsServer && !held && transform.position.y < -8f) { Release(home, Vector3.zero); }
        }
        void LateUpdate() {
            if (!IsSpawned) return;
            bool visible = true;
            if (Holder.Value != ulong.MaxValue) {
                // The holder id is resolved to a spawned object every frame; LateUpdate runs after
                // every Update, so the item follows the hand as it moved this frame.
                if (NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(Holder.Value, out NetworkObject owner)
                    && owner.TryGetComponent(out NetworkPlayer player)) {
                    transform.SetPositionAndRotation(player.HandPosition, player.transform.rotation);
                    lastSafeDrop = player.transform.position + Vector3.up * .7f;
                    // A player holds several items, but only the selected slot's item is drawn.
                    visible = player.SelectedSlot.Value == Slot.Value;
                } else { visible = false; if (IsServer) Release(lastSafeDrop, Vector3.zero); }
            }
            foreach (var renderer in renderers) renderer.enabled = visible;
        }

        /// <summary>Côté serveur : place l'objet dans l'emplacement du joueur.</summary>
        public void Take(NetworkPlayer player, int slot) {
            // Only a free item can be taken, so a second taker in the same moment is ignored.
            if (!IsServer || Holder.Value != ulong.MaxValue) return;
            body.linearVelocity = Vector3.zero; body.angularVelocity = Vector3.zero;
            body.isKinematic = true; Slot.Value = slot; Holder.Value = player.NetworkObjectId;
            foreach (var collider in colliders) collider.enabled = false;
        }
        public void Release(Vector3 position, Vector3 velocity) {
            // Velocity is passed through, so the same call serves both a plain drop and a throw.
            if (!IsServer) return; Holder.Value = ulong.MaxValue; Slot.Value = -1; transform.position = position;
            foreach (var collider in colliders) collider.enabled = true;
            body.isKinematic = false; body.linearVelocity = velocity; body.angularVelocity = Vector3.zero;
        }
        /// <summary>Pousse un objet non tenu (serveur) : impulsion légère pour un
        /// objet portable, plus forte pour un objet lourd.</summary>
        public void Push(Vector3 direction) {
            if (!IsServer || Holder.Value != ulong.MaxValue) return;
            body.isKinematic = false;
            // A heavy item gets 12 times the direction as impulse, a portable one 2.2 times.
            body.AddForce(direction * (Portable ? 2.2f : 12f), ForceMode.Impulse);
        }
    }
}
