using System;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using Submersion.Model;
using UnityEngine;

namespace Submersion
{
    /// <summary>Kit + refuge + choix d'outil — AUTORITATIF SERVEUR ET REPLIQUÉ (patch 0.10.1).
    /// Avant, le kit vivait chez le client : observateurs et bots ne recevaient rien. L'état
    /// circule par NetworkVariable (kit + charges + choisis encodés), l'intention par RPC.</summary>
    public sealed class PlayerKit : NetworkBehaviour
    {
        /// <summary>
        /// Only the server writes this; every peer decodes the kit from it, so the encoded kit must
        /// fit in 128 bytes.
        /// </summary>
        public readonly NetworkVariable<FixedString128Bytes> State = new NetworkVariable<FixedString128Bytes>(
            writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// The true kit is kept here on the server only; clients read the replica instead.
        /// </summary>
        private Loadout host = new Loadout();

        public string Toast { get; private set; }
        public float ToastUntil { get; private set; }

        /// <summary>Lecture : sur le serveur la vérité (affichage + charges) ; sur les autres, le réplique.</summary>
        public Loadout Kit
        {
            get
            {
                // Attardé (patch 0.10.1) : côté client le récit est réassigné à la connexion,
                // après l'Awake initial — le blason et les outils vivaient dans le vide.
                ChapterNet.Instance?.EnsureVariants();
                // Clients decode the replicated string on every read.
                return IsServer ? host : Loadout.Decode(State.Value.ToString());
            }
        }

        private int Slot => (int)(OwnerClientId % 4ul);

        public override void OnNetworkSpawn()
        {
            // Only the server restores, since only it may write State.
            if (IsServer) ChapterNet.Instance?.HostRestoreKit(this);
        }

        /// <summary>
        /// Each mutator re-encodes into State after changing the kit, so peers see every change. A
        /// null kit becomes an empty one.
        /// </summary>
        internal void ServerSet(Loadout kit) { host = kit ?? new Loadout(); State.Value = new FixedString128Bytes(host.Encode()); }
        internal void ServerSync() { State.Value = new FixedString128Bytes(host.Encode()); }
        internal void ServerRefill() { host.Refill(); State.Value = new FixedString128Bytes(host.Encode()); }
        /// <summary>
        /// A refused spend leaves State untouched.
        /// </summary>
        internal bool ServerSpend(SpecialtyTool tool) { if (!host.Spend(tool)) return false; State.Value = new FixedString128Bytes(host.Encode()); return true; }
        internal bool ServerReady(SpecialtyTool tool) => host.Ready(tool);

        /// <summary>Outils choisis au refuge (un, ou deux si la chaîne le permet). Validé serveur.</summary>
        public void Choose(params SpecialtyTool[] tools)
        {
            // Tools without an id are dropped before sending.
            string ids = string.Join(",", tools.Select(t => SpecialtyTools.Of(t)?.Id).Where(i => i != null));
            ChooseRpc(new FixedString64Bytes(ids));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ChooseRpc(FixedString64Bytes ids)
        {
            var chapter = ChapterNet.Instance;
            if (chapter == null) return;
            // Ids are resolved again on the host, and unknown ones are discarded.
            var tools = ids.ToString().Split(',').Select(SpecialtyTools.Of).Where(t => t != null).Select(t => t.Tool).ToArray();
            string error = chapter.HostChooseTools(this, tools);
            if (error != null) ToastRpc(new FixedString128Bytes(error)); // le choix n'a PAS eu lieu
        }

        /// <summary>Variante du blason choisie au refuge (un choix par chapitre).</summary>
        public void ChooseVariant(SpecialtyTool tool, string id)
        {
            // A null id is sent as an empty string.
            ChooseVariantRpc((int)tool, new FixedString64Bytes(id ?? ""));
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ChooseVariantRpc(int tool, FixedString64Bytes id)
        {
            string error = ChapterNet.Instance?.HostChooseVariant(this, (SpecialtyTool)tool, id.ToString());
            if (error != null) ToastRpc(new FixedString128Bytes(error));
        }

        /// <summary>Déclenche un outil du kit (1, 2 ou 3) — un effort, validé serveur.</summary>
        public void Use(int which)
        {
            UseRpc(which);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void UseRpc(int which)
        {
            // The index counts only active tools in kit order, starting at 0, not kit slots.
            var active = host.Tools.Where(t => SpecialtyTools.IsActive(host, t)).ToList();
            if (which < 0 || which >= active.Count) { ToastRpc(new FixedString128Bytes("Aucun outil à déclencher (choix au refuge, sac : B).")); return; }
            string error = ChapterNet.Instance?.HostUseTool(this, active[which]); // null = effet lancé, au bloc
            if (error != null) ToastRpc(new FixedString128Bytes(error));
        }

        internal void Tell(string text)
        {
            // Notices are capped at 60 characters before going into the fixed string.
            ToastRpc(new FixedString128Bytes(text.Length > 60 ? text.Substring(0, 60) : text));
        }

        /// <summary>
        /// Runs only on the owner, so only the player who acted sees the notice.
        /// </summary>
        [Rpc(SendTo.Owner)]
        private void ToastRpc(FixedString128Bytes text)
        {
            Toast = text.ToString(); ToastUntil = Time.time + 4f;
            Debug.Log($"CHAPTER_TOOL {Toast}");
        }
    }
}
