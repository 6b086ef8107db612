using System.Collections;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Submersion
{
    /// <summary>Musique du menu principal : OGG Vorbis servi tel quel depuis
    /// StreamingAssets/Audio, jouée en boucle, fondue à chaque entrée et sortie.</summary>
    public sealed class MenuMusic : MonoBehaviour
    {
        /// <summary>
        /// A full fade from silence to full volume, or back, takes this many seconds of real time.
        /// </summary>
        const float FadeSeconds = 1.5f;

        AudioSource source;
        float level;

        System.Collections.IEnumerator Start()
        {
            // Fichier absent : silence, sans avertissement ni exception.
            string path = Path.Combine(Application.streamingAssetsPath, "Audio",
                "musique_menu.ogg");
            if (!File.Exists(path)) yield break;
            using (var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path,
                AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning("MENU_AUDIO illisible : musique_menu");
                    yield break;
                }
                // The source is created only after a successful load, so a missing or unreadable
                // file leaves it null and Update does nothing.
                source = gameObject.AddComponent<AudioSource>();
                source.clip = DownloadHandlerAudioClip.GetContent(request);
                source.loop = true;
                source.playOnAwake = false;
                // Son 2D : la musique ne vient d'aucun point de la scène.
                source.spatialBlend = 0f;
                // Starting at zero makes the first frames fade in instead of starting at full
                // volume.
                source.volume = 0f;
            }
        }

        void Update()
        {
            if (source == null) return;
            var flow = ChapterFlow.Instance;
            var net = ChapterNet.Instance;
            // Le menu couvre l'écran d'accueil tant que l'intro n'a pas commencé
            // (IntroStart < 0) et qu'aucun étage n'est ouvert (FloorIndex < 0).
            bool tableauOpen = net != null && net.IsSpawned && net.FloorIndex.Value >= 0;
            bool entry = flow != null && flow.IsSpawned && flow.IntroStart.Value < 0
                && !tableauOpen;
            // With no chapter session spawned yet, the start screens count as menu.
            bool inMenu = flow == null || !flow.IsSpawned || entry;
            // Unscaled time keeps the fade running even when the time scale is zero. At 60 fps
            // each step is about 0.011.
            level = Mathf.MoveTowards(level, inMenu ? 1f : 0f, Time.unscaledDeltaTime / FadeSeconds);
            source.volume = level * GameSettings.Volume(Channel.Music);
            if (level > 0f) { if (!source.isPlaying) source.Play(); }
            else if (source.isPlaying) source.Stop();
        }
    }
}
