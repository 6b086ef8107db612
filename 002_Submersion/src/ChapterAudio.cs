using System.Collections;
using System.Collections.Generic;
using System.IO;
using Submersion.Model;
using Submersion.Model.Audio;
using Submersion.Model.Puzzles;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace Submersion
{
    /// <summary>
    /// The chapter's sound, split into layers so the game can mix them as it goes:
    ///
    ///   AMBIANCE  the floor's bed, looped.
    ///   PAD       a low held note, looped. Its level follows the floor clock's percent when the floor has one.
    ///   RHYTHM    musique_rythme, looped; its level is set by the siege and the ascent.
    ///   MOTIF     a one-shot played when an ascent begins.
    ///   UNEASE    now and then, an unsettling sound placed somewhere around the listener.
    ///
    /// The clips are read from StreamingAssets/Audio as Ogg files; one that is absent or unreadable is left silent.
    /// </summary>
    public sealed class ChapterAudio : MonoBehaviour
    {
        public static ChapterAudio Instance { get; private set; }

        public double PadLevelNow => padLevel;
        public double RhythmLevelNow => rhythmLevel;
        public string FloorNow => floor;
        public int UneasePlayed { get; private set; }

        const int UneaseCount = 8;

        AudioSource ambience, pad, rhythm, motif, unease;
        AudioListener listener;

        string floor;
        double padLevel, rhythmLevel;    // the gains actually applied, faded toward their targets
        bool wasAscending;
        /// <summary>
        /// MaxValue means no unease is due until a floor is entered.
        /// </summary>
        float nextUnease = float.MaxValue;
        int lastUnease = -1;

        /// <summary>Lets the next Update play an unease cue at once.</summary>
        public void TestUnease()
        {
            nextUnease = 0f;
        }

        void Awake()
        {
            // The latest instance to wake becomes Instance; OnDestroy clears it only while it
            // still points here.
            Instance = this;
            ambience = Source("Ambiance", true);
            pad = Source("Nappe", true);
            rhythm = Source("Rythme", true);
            motif = Source("Motif", false);
            unease = Source("Inquiétude", false);
            // The one placed layer: heard from a point around the listener.
            unease.spatialBlend = 1f;
            unease.volume = 1f;
            unease.rolloffMode = AudioRolloffMode.Logarithmic;
            unease.minDistance = 8f;
            unease.maxDistance = 60f;
            unease.dopplerLevel = 0f;
            unease.reverbZoneMix = 1.1f;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        AudioSource Source(string name, bool loop)
        {
            GameObject go = new GameObject("Son — " + name);
            go.transform.SetParent(transform, false);
            AudioSource s = go.AddComponent<AudioSource>();
            s.loop = loop;
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.volume = 0f;
            return s;
        }

        void Update()
        {
            ChapterFlow flow = ChapterFlow.Instance;
            ChapterNet net = ChapterNet.Instance;
            if (flow == null || !flow.IsSpawned)
            {
                Silence();
                return;
            }

            // A floor value out of range is clamped to the first or last entry.
            string id = ChapterFlow.FloorContent[Mathf.Clamp(flow.Floor.Value, 0,
                ChapterFlow.FloorContent.Length - 1)];
            if (id != floor)
            {
                floor = id;
                // Entering a floor holds off unease for at least 75 s.
                nextUnease = Time.time + 75f;
                StartCoroutine(LoadFloor(id));
            }

            // The motif marks the start of an ascent, once.
            bool ascending = flow.Phase.Value == ChapterFlow.Stage.Ascending;
            // wasAscending is updated every frame, so the motif sounds once per ascent, on its
            // first frame.
            if (ascending && !wasAscending) Play(motif, AudioMix.Motif(floor));
            wasAscending = ascending;

            if (Time.time >= nextUnease) Unease(ascending);

            // The pad's one datum: the floor clock's percent, read from the floor's own engine; -1 when there is none.
            double reading = -1;
            FloorRuntime rt = net != null ? net.Runtime : null;
            if (rt != null && net.Data != null)
                foreach (DeviceData d in net.Data.Devices)
                    if (d.Type == "floor_clock" && rt.Engine.Has(d.Id + ".percent"))
                    {
                        reading = rt.Engine.Get(d.Id + ".percent");
                        break;
                    }
            bool siege = rt != null && rt.Condemn != null && rt.Condemn.Siege;

            // Fade rather than set, so the levels never step.
            padLevel = AudioMix.Fade(padLevel, AudioMix.PadLevel(reading, ascending), Time.deltaTime, 2.0);
            rhythmLevel = AudioMix.Fade(rhythmLevel, AudioMix.RhythmLevel(siege, ascending), Time.deltaTime, 1.5);

            // These sources carry the player's channel volumes themselves.
            float music = GameSettings.Volume(Channel.Music);
            ambience.volume = GameSettings.Volume(Channel.Ambience) * 0.8f;
            pad.volume = (float)padLevel * music;
            rhythm.volume = (float)rhythmLevel * music;
            motif.volume = music;
        }

        void Silence()
        {
            foreach (AudioSource s in new[] { ambience, pad, rhythm, unease })
                if (s != null && s.isPlaying) s.Stop();
            // Clearing floor makes the next spawned flow count as a new floor, so its beds are
            // looped again and the unease timer restarts.
            floor = null;
            nextUnease = float.MaxValue;
        }

        // ----- Unease -----------------------------------------------------------------------------------------

        void Unease(bool ascending)
        {
            // Rescheduled before the checks, so a refused or missing cue waits a full delay
            // instead of retrying every frame.
            nextUnease = Time.time + (float)AudioMix.UneaseDelay(Random.value);
            if (!AudioMix.UneaseAllowed(floor, ascending) || ChapterIntro.Playing) return;

            int pick = AudioMix.UneasePick(Random.value, lastUnease, UneaseCount);
            if (!clips.TryGetValue(AudioMix.Unease(pick), out AudioClip clip) || clip == null) return;

            // Cached, and looked up again only when the cached listener is gone or disabled.
            if (listener == null || !listener.isActiveAndEnabled)
                listener = FindFirstObjectByType<AudioListener>();
            Vector3 centre = listener != null ? listener.transform.position
                : Camera.main != null ? Camera.main.transform.position : Vector3.zero;

            // Somewhere on a ring around the listener, a little below to a little above the ear.
            Vector2 dir = Random.insideUnitCircle.normalized;
            // insideUnitCircle can return the zero vector, which normalises to zero; without this
            // fallback the cue would sit on the listener.
            if (dir == Vector2.zero) dir = Vector2.right;
            float distance = (float)AudioMix.UneaseDistance(Random.value);
            unease.transform.position = centre + new Vector3(dir.x * distance, Random.Range(-1f, 3f), dir.y * distance);
            unease.pitch = Random.Range(0.88f, 1.04f);
            unease.PlayOneShot(clip, GameSettings.Volume(Channel.Ambience));
            lastUnease = pick;
            UneasePlayed++;
        }

        // ----- Loading ----------------------------------------------------------------------------------------

        readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        readonly HashSet<string> missing = new HashSet<string>();

        IEnumerator LoadFloor(string id)
        {
            yield return Load(AudioMix.Ambience(id));
            yield return Load(AudioMix.Pad(id));
            yield return Load("musique_rythme");
            yield return Load(AudioMix.Motif(id));
            for (int i = 0; i < UneaseCount; i++)
                yield return Load(AudioMix.Unease(i));

            // The floor may have changed while these clips were loading; the newer LoadFloor then owns the beds.
            if (floor != id) yield break;

            // The three beds start together; a bed already playing its clip is left alone.
            Loop(ambience, AudioMix.Ambience(id));
            Loop(pad, AudioMix.Pad(id));
            Loop(rhythm, "musique_rythme");
        }

        void Loop(AudioSource s, string name)
        {
            clips.TryGetValue(name, out AudioClip c);
            // A bed already playing the wanted clip is not restarted, so musique_rythme, shared by
            // every floor, carries on across floor changes. A missing clip stops the source and
            // clears it.
            if (s.clip == c && (c == null || s.isPlaying)) return;
            s.Stop();
            s.clip = c;
            if (c != null) s.Play();
        }

        void Play(AudioSource s, string name)
        {
            if (clips.TryGetValue(name, out AudioClip c) && c != null) s.PlayOneShot(c);
        }

        IEnumerator Load(string name)
        {
            // Cached clips and known misses return at once, so a floor change only reads files not
            // seen before in this session. A miss is never retried.
            if (clips.ContainsKey(name) || missing.Contains(name)) yield break;

            // Read from StreamingAssets as Ogg; a file that is absent or unreadable is remembered so it is not
            // tried again.
            string path = Path.Combine(Application.streamingAssetsPath, "Audio", name + ".ogg");
            // A missing file is recorded without making a request.
            if (!File.Exists(path)) { missing.Add(name); yield break; }

            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip("file://" + path,
                       AudioType.OGGVORBIS))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    missing.Add(name);
                    Debug.LogWarning("CHAPTER_AUDIO illisible : " + name);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                clip.name = name;
                clips[name] = clip;
                Debug.Log("CHAPTER_AUDIO chargé : " + name);
            }
        }
    }
}
