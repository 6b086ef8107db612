using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Submersion
{
    /// Amorce de la scène ChapterCore : monte la session selon la ligne de commande
    /// et fait apparaître le chapitre au démarrage du serveur.
    public sealed class GameBootstrap : MonoBehaviour
    {
        public NetworkManager Network;
        public GameObject ChapterPrefab;
        public GameObject[] ItemPrefabs; // index aligné sur ItemKind : null pour les basiques

        async void Start()
        {
            // In any other scene, the network object is dropped and ChapterCore is loaded. Start
            // then runs again there.
            if (SceneManager.GetActiveScene().name != "ChapterCore")
            {
                Destroy(Network != null ? Network.gameObject : gameObject);
                SceneManager.LoadScene("ChapterCore");
                return;
            }
            Physics.IgnoreLayerCollision(9, 9); // corps transparents les uns pour les autres
            if (GameSettings.TestMuted) AudioListener.volume = 0f;
            // This is subscribed before any session starts so that the server start always spawns
            // the chapter. It is removed in OnDestroy.
            Network.OnServerStarted += SpawnWorld;

            // With no mode or an unknown one, nothing starts. A missing internet code is passed on
            // as an empty string.
            string mode = CommandLine.Value("--mode");
            if (mode == "host" || mode == "client")
            {
                // A missing or unparsable port falls back to 7777.
                ushort port; port = ushort.TryParse(CommandLine.Value("--port"), out port) ? port : (ushort)7777;
                string address = CommandLine.Value("--address");
                await SessionController.Instance.StartDirectAsync(mode == "host",
                    string.IsNullOrEmpty(address) ? "127.0.0.1" : address, port);
            }
            else if (mode == "internet-host" || mode == "internet-client")
                await SessionController.Instance.StartInternetAsync(mode == "internet-host", CommandLine.Value("--code") ?? "");
        }

        void SpawnWorld() => Spawn(ChapterPrefab, Vector3.zero);

        /// Fait apparaître un item encombrant, côté serveur uniquement.
        public void SpawnComplexItem(ItemKind kind, Vector3 position)
        {
            // Only the server spawns. Kinds outside the array, or with a null slot, spawn nothing.
            if (Network.IsServer && ItemPrefabs != null && (int)kind < ItemPrefabs.Length && ItemPrefabs[(int)kind] != null)
                Spawn(ItemPrefabs[(int)kind], position);
        }

        static void Spawn(GameObject prefab, Vector3 position)
        {
            var go = Instantiate(prefab, position, Quaternion.identity);
            // Every prefab spawned here must carry a NetworkObject.
            go.GetComponent<NetworkObject>().Spawn();
        }

        void OnDestroy()
        {
            if (Network != null) Network.OnServerStarted -= SpawnWorld;
        }
    }
}
