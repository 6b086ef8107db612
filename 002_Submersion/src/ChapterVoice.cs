using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Submersion;

/// <summary>Chapter lines shown as subtitles: ÉGIDE blue with the deep tone, ÉCHO
/// teal and brighter. A line whose recording exists in the streaming assets'
/// "Voix" folder is spoken; a line without one plays the speaker's own tone.</summary>
public sealed class ChapterVoice : MonoBehaviour
{
    private static readonly Color Egide = new Color32(61, 123, 255, 255);
    private static readonly Color Echo = new Color32(51, 255, 191, 255);
    private static string VoiceFolder => Path.Combine(Application.streamingAssetsPath, "Voix");
    private const float LineSeconds = 5.5f;
    private readonly Queue<(bool Egide, bool Monde, string Text, string Key)> queue = new Queue<(bool Egide, bool Monde, string Text, string Key)>();

    /// <summary>Whether each queued line is the world talking rather than a
    /// character - one line at a time, so one queue of flags stays in step.</summary>
    private readonly Queue<bool> worlds = new Queue<bool>();

    public static ChapterVoice Instance { get; private set; }
    private (bool Egide, bool Monde, string Text) current;
    private bool world;
    private AudioSource voice;
    private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    private float until;
    private AudioSource source;
    private AudioClip egideTone;
    private AudioClip echoTone;
    private GUIStyle style;

    private void Awake()
    {
        Instance = this;
        source = gameObject.AddComponent<AudioSource>();
        source.spatialBlend = 0f;
        source.volume = 0.35f;
        ChannelVolume.Attach(source, Channel.Voices);
        voice = gameObject.AddComponent<AudioSource>();
        voice.spatialBlend = 0f;
        voice.volume = 1f;
        ChannelVolume.Attach(voice, Channel.Voices);
        egideTone = Tone("ÉGIDE", 196f, 0.35f);
        echoTone = Tone("ÉCHO", 523f, 0.22f);
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>Queues a line. Lines wait their turn. A line with a key speaks
    /// the recording of it; one without plays the speaker's tone. Lines of the
    /// world or of Manuel make no sound.</summary>
    public void Say(string speaker, string text, string key = null)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Manuel's lines and the world's both set the Monde flag, so both stay silent. Only the
        // worlds queue tells them apart when the subtitle is drawn.
        queue.Enqueue((speaker == "egide", speaker == "manuel" || speaker == "monde", text, key));
        // This is enqueued in the same call as the line, so each dequeue in Update pairs a line
        // with its own flag.
        worlds.Enqueue(speaker == "monde");
        Debug.Log("CHAPTER_SAY " + speaker + " : " + text);
    }

    /// <summary>An irregularity demands attention at once, unlike ordinary chapter
    /// narration: shown right away and for at least ten seconds.</summary>
    public void Notice(string speaker, string text, float seconds, string key = null)
    {
        // This replaces the shown line without touching the queue. Queued lines resume once the
        // notice's time runs out.
        current = (speaker == "egide", speaker == "manuel" || speaker == "monde", text);
        world = speaker == "monde";
        // A notice asked for 4 seconds still stays 10; one asked for 15 stays 15.
        until = Time.time + Mathf.Max(10f, seconds);
        if (!current.Monde)
        {
            Speak(key, current.Egide);
        }
    }

    private void Update()
    {
        // A clip still playing holds back the next line even after its timer has ended.
        if (Time.time < until || voice.isPlaying || queue.Count == 0)
        {
            return;
        }

        var next = queue.Dequeue();
        // An empty flag queue reads as a character's line rather than the world's.
        world = worlds.Count > 0 && worlds.Dequeue();
        current = (next.Egide, next.Monde, next.Text);
        until = Time.time + (world ? 4f : LineSeconds);
        if (!next.Monde)
        {
            Speak(next.Key, next.Egide);
        }
    }

    /// <summary>Speaks a line with the character's recording of it.</summary>
    private void Speak(string key, bool egide)
    {
        var file = string.IsNullOrEmpty(key) ? null : Path.Combine(VoiceFolder, key + ".ogg");
        if (file != null && !File.Exists(file))
        {
            // A line without its own clip takes one of the character's generic
            // clips; if that is missing too, the character's tone plays.
            key = "voix." + (egide ? "egide" : "echo") + ".affiche." + Random.Range(1, 4);
            file = Path.Combine(VoiceFolder, key + ".ogg");
        }
        if (file == null || !File.Exists(file))
        {
            source.PlayOneShot(egide ? egideTone : echoTone);
            return;
        }
        // Clips are cached by key, so a generic clip loaded once is reused for every line that
        // falls back to it.
        if (clips.TryGetValue(key, out var clip) && clip != null)
        {
            Play(clip);
        }
        else
        {
            StartCoroutine(LoadAndPlay(key, file, egide));
        }
    }

    private IEnumerator LoadAndPlay(string key, string file, bool egide)
    {
        using var request = UnityWebRequestMultimedia.GetAudioClip("file:///" + file.Replace('\\', '/'), AudioType.OGGVORBIS);
        yield return request.SendWebRequest();
        if (request.result != UnityWebRequest.Result.Success)
        {
            // A clip that fails to load is not cached, so the next line using it tries the file
            // again.
            source.PlayOneShot(egide ? egideTone : echoTone);
            Debug.LogWarning("CHAPTER_VOICE illisible : " + file);
            yield break;
        }

        var clip = DownloadHandlerAudioClip.GetContent(request);
        clips[key] = clip;
        Play(clip);
    }

    private void Play(AudioClip clip)
    {
        // Stopping first means a notice cuts off whatever clip was already playing.
        voice.Stop();
        voice.clip = clip;
        voice.Play();
        // Max keeps a longer deadline, such as a notice's 10 s. A 3.2 s clip otherwise holds the
        // line for 3.8 s.
        until = Mathf.Max(until, Time.time + clip.length + 0.6f);
        Debug.Log($"CHAPTER_VOICE {clip.length:0.0} s");
    }

    /// <summary>Whether a character is currently speaking one of their own lines.</summary>
    public static bool Speaking(bool egide) => Instance != null
        && Time.time < Instance.until
        && Instance.current.Text != null && !Instance.current.Monde
        && Instance.current.Egide == egide;

    private void OnGUI()
    {
        HudSkin.Use();
        if (Time.time >= until || current.Text == null)
        {
            return;
        }
        // GUI.skin can only be read inside OnGUI, so the style is built here on first use.
        style ??= new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
        var s = GameSettings.SubtitleScale;
        style.fontSize = Mathf.RoundToInt(18f * s);
        // Whatever the scale, the box's bottom edge stays 130 px above the screen bottom. At scale
        // 1.5 it is 1020 px wide and 90 px high.
        var box = new Rect(Screen.width / 2f - 340f * s, Screen.height - 130 - 60f * s, 680f * s, 60f * s);
        GUI.color = new Color(0, 0, 0, 0.55f);
        GUI.DrawTexture(box, Texture2D.whiteTexture);
        GUI.color = Color.white;
        // This is checked before Monde because world lines also carry that flag.
        if (world)
        {
            // The world's own line - a radio, a valve, something that happened:
            // italic so it is not a character speaking.
            style.normal.textColor = new Color(0.93f, 0.9f, 0.82f);
            GUI.Label(box, "<i>" + current.Text + "</i>", style);
            return;
        }
        if (current.Monde)
        {
            // Manuel's captions carry his name in grey rather than a character's
            // colour, so they do not read as ÉGIDE or ÉCHO speaking.
            style.normal.textColor = new Color(0.86f, 0.88f, 0.9f);
            GUI.Label(box, "<b>" + Loc.L("MANUEL") + "</b> — " + current.Text, style);
            return;
        }
        var who = current.Egide ? "ÉGIDE" : "ÉCHO";
        style.normal.textColor = Color.white;
        GUI.Label(box, "<color=#" + ColorUtility.ToHtmlStringRGB(current.Egide ? Egide : Echo) + "><b>" + who + "</b></color> — " + current.Text, style);
    }

    /// <summary>
    /// The attack lasts about 33 ms and the release 125 ms, with a 5 Hz wobble on top. ÉGIDE's 0.35
    /// s tone is 15435 samples.
    /// </summary>
    private static AudioClip Tone(string name, float frequency, float seconds)
    {
        const int rate = 44100;
        var samples = (int)(rate * seconds);
        var data = new float[samples];
        for (var i = 0; i < samples; i++)
        {
            var t = (float)i / rate;
            var envelope = Mathf.Min(1f, t * 30f) * Mathf.Clamp01((seconds - t) * 8f);
            data[i] = envelope * 0.5f * Mathf.Sin(2f * Mathf.PI * frequency * t) * (1f + 0.3f * Mathf.Sin(10f * Mathf.PI * t));
        }
        var clip = AudioClip.Create(name, samples, 1, rate, false);
        clip.SetData(data, 0);
        return clip;
    }
}
