using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Video;
using Submersion.Model;

namespace Submersion {
	/// <summary>
	/// Lecture partagée d'un <b>webm</b> : le serveur tient l'horloge de la lecture, chaque
	/// poste affiche l'image sur l'écran le plus proche de la source (ou en incrustation)
	/// et joue le son depuis le point de la source.
	/// </summary>
	public sealed class ChapterVideo : NetworkBehaviour {
		/// <summary>Deux sources à moins de cette distance sont « le même » écran.</summary>
		public const float SameArea = 15;
		/// <summary>Au-delà de cette distance, l'incrustation ne s'affiche pas (hors plein écran).</summary>
		private const float ViewRange = 12;
		/// <summary>Rang de cette source : la source 0 est l'instance principale.</summary>
		public int Slot;
		public static ChapterVideo Instance { get; private set; }
		public static readonly List<ChapterVideo> All = new();

		public readonly NetworkVariable<State> Current = new(default);
		public readonly NetworkVariable<Vector2> MuteWindow = new(new(-1, -1));
		/// <summary>Egide a déjà tranché pour cette archive : champ purement serveur.</summary>
		public static readonly HashSet<string> Cut = new();

		/// <summary>Durées des archives lues dans le manifest ; absence = le storyboard
		/// prend le relais.</summary>
		private Dictionary<string, double> durations;

		/// <summary>Demandes de lecture reçues pendant qu'une archive joue déjà.</summary>
		private readonly Queue<(string, Vector3)> waiting = new();

		public struct State : INetworkSerializable, System.IEquatable<State> {
			/// <summary>
			/// The clip id must fit in the 29 UTF-8 bytes a FixedString32Bytes holds.
			/// </summary>
			public FixedString32Bytes Clip;
			public byte Mode;
			public double Start, Offset, Duration;
			public ulong Controller;
			public Vector3 At;

			/// <summary>
			/// Reader and writer run this same sequence, so a new field must be added here in the
			/// same place for both.
			/// </summary>
			public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter {
				s.SerializeValue(ref Clip);
				s.SerializeValue(ref Mode);
				s.SerializeValue(ref Start);
				s.SerializeValue(ref Offset);
				s.SerializeValue(ref Duration);
				s.SerializeValue(ref Controller);
				s.SerializeValue(ref At);
			}
			/// <summary>
			/// NetworkVariable compares values to decide whether to send, so a field left out of
			/// Equals could change without reaching clients.
			/// </summary>
			public bool Equals(State o) => Clip.Equals(o.Clip) && Mode == o.Mode && Start == o.Start && Offset == o.Offset
				&& Duration == o.Duration && Controller == o.Controller && At == o.At;
			public Playback ToPlayback() => new() { Clip = Clip.ToString(), State = (PlaybackState)Mode, Start = Start, Offset = Offset, Duration = Duration, Controller = Controller };
			public static State From(Playback p, Vector3 at) => new() {
				Clip = new FixedString32Bytes(p.Clip ?? ""), Mode = (byte)p.State,
				Start = p.Start, Offset = p.Offset, Duration = p.Duration, Controller = p.Controller, At = at
			};
		}

		private VideoPlayer player;
		private AudioSource sound;
		private RenderTexture texture;
		private string loaded;
		private bool unreadable;
		private bool fullScreen;
		private VideoScreen screen;
		/// <summary>La pause vient d'un poste (ou d'une coupure en pause) : tant qu'elle dure,
		/// le serveur ne déclenche ni coupure ni pause à distance.</summary>
		private bool userPaused;
		/// <summary>Pas d'avance ou de recul au clavier, en secondes.</summary>
		public const double SeekStep = 10;

		private Subtitles subtitles;
		private GUIStyle style, label;
		/// <summary>
		/// Le texte du storyboard à la place de la vidéo tant que le fichier manque. L'archive
		/// nue était des pixels illisibles ; ses répliques et sa fiche s'affichent désormais
		/// par-dessus le noir du cadre. Le fichier venu, c'est la vidéo qui reprend tout seul.
		/// </summary>
		private Storyboard board;
		private GUIStyle cardTitle, cardText;
		private static Dictionary<string, Storyboard> boards;
		private static string boardsLanguage;

		/// <summary>
		/// Son coupé à cet instant de l'archive.
		/// Le serveur garde la main sur la fenêtre, cf. <see cref="MuteWindow"/>.
		/// </summary>
		public bool MutedAt(double position) => Model.Video.EgideCut.Muted(position, MuteWindow.Value.x, MuteWindow.Value.y);

		/// <summary>Le storyboard d'une archive provisoire : le fichier fait foi,
		/// le storyboard n'est que le secours tant que la vidéo manque.</summary>
		public static Storyboard Board(string clip) => clip == null || HasFile(clip) ? null : BoardOf(clip);

		/// <summary>Le sous-titre d'une archive dans la langue du HUD — repli français,
		/// puis le chemin attendu (ainsi un nouveau fichier se dépose au bon endroit).</summary>
		public static string SubtitlePath(string clip) {
			// Falls back to the French path even when that file is missing too, so callers still
			// check that it exists.
			string local = Path.Combine(Folder, Localisation.SubtitleFile(clip, GameSettings.Language));
			return File.Exists(local) ? local : Path.Combine(Folder, Localisation.SubtitleFile(clip, "fr"));
		}

		private static Storyboard BoardOf(string clip) {
			// The cache is rebuilt only when the language changes, and both files are then reread.
			if (boards == null || boardsLanguage != GameSettings.Language) {
				boardsLanguage = GameSettings.Language;
				string base_ = Path.Combine(Folder, "storyboards.fr.json");
				try {
					boards = Storyboard.Parse(File.Exists(base_) ? File.ReadAllText(base_) : null);
					// Le storyboard d'une autre langue écrase le français archive par archive :
					// les traductions arrivent au fil de l'eau.
					string local_ = Path.Combine(Folder, "storyboards." + boardsLanguage + ".json");
					// French is skipped here because it is already the base.
					if (boardsLanguage != "fr" && File.Exists(local_))
						foreach (var kv in Storyboard.Parse(File.ReadAllText(local_))) boards[kv.Key] = kv.Value;
				} catch (ContentException e) {
					Debug.LogError("CHAPTER_VIDEO " + e.Message);
					// After a parse error every lookup finds nothing until the language changes
					// again.
					boards = new Dictionary<string, Storyboard>();
				}
			}
			return clip != null && boards.TryGetValue(clip, out var b) ? b : null;
		}

		private static bool HasFile(string clip) => File.Exists(Path.Combine(Folder, clip + ".webm"));

		private static string Folder => Path.Combine(Application.streamingAssetsPath, "Video");

		void Awake() {
			// If several sources have Slot 0, the last one to wake becomes Instance.
			if (Slot == 0) Instance = this;
			All.Add(this);
		}
		void OnDestroy() {
			if (Instance == this) Instance = null;
			All.Remove(this);
			if (texture != null) texture.Release();
		}
		private bool Busy => Current.Value.Mode != 0;

		/// <summary>
		/// Une demande de lecture : la source occupée la plus proche la reprend si elle est
		/// dans la même zone, sinon la première source libre, à défaut l'occupée ou l'instance.
		/// </summary>
		public static void HostRequest(string clip, Vector3 at) {
			var busy = All.Where(v => v != null && v.IsServer && v.Busy).OrderBy(v => Vector3.Distance(v.Current.Value.At, at)).FirstOrDefault();
			if (busy != null && Vector3.Distance(busy.Current.Value.At, at) < SameArea) {
				busy.HostPlay(clip, at);
				return;
			}
			// Fallback order: the lowest free slot, then the nearest busy source (which queues the
			// request), then the main instance.
			var free = All.Where(v => v != null && v.IsServer && !v.Busy).OrderBy(v => v.Slot).FirstOrDefault() ?? busy ?? Instance;
			if (free == null) return;
			free.HostPlay(clip, at);
		}

		/// <summary>Dernière archive demandée au poste : le test de bout en bout lit cette trace
		/// au lieu de scraper les Debug.Log.</summary>
		public static string LastRequested { get; private set; }
		public static int Requests { get; private set; }

		// ───── host (image locale) ───────────────────────────────────────────────────
		/// <summary>
		/// Lance une archive côté serveur ; sous NG+, l'archive peut jouer sa variante.
		/// </summary>
		public void HostPlay(string clip, Vector3 at) {
			if (!IsServer || string.IsNullOrEmpty(clip)) return;
			// The NG+ variant is only taken if it has a known duration.
			clip = NgPlusRules.ArchiveClip(clip, ChapterNet.Instance != null && ChapterNet.Instance.NgPlusOn.Value, c => Duration(c) > 0);
			// These counters also count requests that end up queued or refused.
			LastRequested = clip;
			Requests++;
			// Une lecture déjà en cours : la demande attend son tour.
			if (Current.Value.Mode != 0) { waiting.Enqueue((clip, at)); return; }
			double d = Duration(clip);
			if (d <= 0) { Debug.LogWarning("CHAPTER_VIDEO durée inconnue (manifest) : " + clip); return; }
			// Clearing the window first keeps the previous clip's mute from applying to this one.
			MuteWindow.Value = new Vector2(-1, -1);
			// The nearest player becomes the controller. With no player object, Nearest returns
			// client 0.
			Current.Value = State.From(PlaybackClock.Play(clip, d, Nearest(at, out _), Now), at);
			Debug.Log($"CHAPTER_VIDEO lecture {clip} ({d:0.0} s)");
		}
		private double Now => NetworkManager.ServerTime.Time;
		/// <summary>Le manifest des archives (duration_s) puis, à défaut — et pour les bandes
		/// locales posées en scène depuis le storyboard —, sa durée officielle.</summary>
		private double Duration(string clip) {
			// The manifest is read once per source and not reloaded.
			if (durations == null) {
				string m = Path.Combine(Folder, "manifest.json");
				durations = VideoManifest.Parse(File.Exists(m) ? File.ReadAllText(m) : null);
			}
			// Le manifest fait foi si la vidéo existe ; la durée du storyboard sert pour les
			// archives pas encore déposées.
			return durations.TryGetValue(clip, out double d) && HasFile(clip) ? d : BoardOf(clip)?.Duration() ?? 0;
		}
		/// <summary>Le joueur le plus proche de la source, et sa distance.</summary>
		private ulong Nearest(Vector3 at, out float distance) {
			ulong best = 0; distance = float.PositiveInfinity;
			foreach (var c in NetworkManager.ConnectedClients.Values) {
				if (c.PlayerObject == null) continue;
				float d = Vector3.Distance(c.PlayerObject.transform.position, at);
				if (d < distance) { distance = d; best = c.ClientId; }
			}
			return best;
		}

		/// <summary>
		/// Tour du serveur : lance la demande en attente, clôt l'archive finie, applique la
		/// coupure d'egide de l'archive (son coupé, saut ou pause) une seule fois, puis
		/// ajuste la lecture selon la distance du joueur le plus proche.
		/// </summary>
		private void HostUpdate() {
			var p = Current.Value.ToPlayback();
			if (p.State == PlaybackState.Stopped) {
				// One queued request is taken per stopped tick. If it is refused, the next tick
				// takes the one after it.
				if (waiting.Count > 0) {
					var (clip, at) = waiting.Dequeue();
					HostPlay(clip, at);
				}
				return;
			}
			if (PlaybackClock.Finished(p, Now)) {
				// Once the state is Stopped, this branch cannot run again, so VideoEnded is sent
				// once per playback.
				Current.Value = State.From(PlaybackClock.Stop(p), Current.Value.At);
				ChapterNet.Instance?.VideoEnded(p.Clip);
				Debug.Log("CHAPTER_VIDEO fin " + p.Clip);
				return;
			}
			if (userPaused) return; // pause voulue : la piste est sourde aux egide_cut
			var d = ChapterNet.Instance?.Content().Data.Videos.FirstOrDefault(v => v.Id == p.Clip);
			// Cut is static, so a clip already cut is not cut again on replay unless something
			// clears the set.
			if (Model.Video.EgideCut.Due(d?.EgideCut, PlaybackClock.Position(p, Now), Cut.Contains(p.Clip))) {
				Cut.Add(p.Clip);
				string kind = Model.Video.EgideCut.KindOf(d.EgideKind);
				// Missing lengths default to 3 s. A cut at 42 s gives a mute window of 42–45 s for
				// "son", and a jump to 45 s for "saut".
				double size = d.EgideLength ?? 3;
				if (kind == "son") MuteWindow.Value = new Vector2((float)(double)d.EgideCut, (float)((double)d.EgideCut + size));
				else if (kind == "saut") Current.Value = State.From(PlaybackClock.Seek(p, d.EgideCut.Value + size, Now), Current.Value.At);
				else {
					// Marking the pause as wanted keeps ByDistance from resuming it and keeps
					// later cuts from firing.
					userPaused = true;
					Current.Value = State.From(PlaybackClock.Pause(p, Now), Current.Value.At);
				}
				ChapterNet.Instance.HostEgideCut(p.Clip, kind);
				Debug.Log($"CHAPTER_EGIDE_CUT {p.Clip} ({kind}) à {d.EgideCut:0.0} s");
				// The distance adjustment waits for the next tick, so this tick's state is the
				// only change.
				return;
			}
			Nearest(Current.Value.At, out float best);
			var adjusted = PlaybackClock.ByDistance(p, best, Now);
			// Only a change of state is written back, so the variable is not resent every frame.
			if (adjusted.State != p.State) Current.Value = State.From(adjusted, Current.Value.At);
		}

		private void Update() {
			if (!IsSpawned) return;
			// The server runs its tick first, so its own display reads this frame's state.
			if (IsServer) HostUpdate();
			var c = Current.Value;
			var p = c.ToPlayback();
			if (p.State == PlaybackState.Stopped) { Unload(); return; }
			if (loaded != p.Clip) Load(p.Clip, c.At);
			// Seule la lecture la plus proche du joueur local répond à ses touches.
			bool mine = All.Where(v => v != null && v.IsSpawned && v.Current.Value.Mode != 0)
				.OrderBy(v => v.LocalDistance(v.Current.Value.At)).FirstOrDefault() == this;
			if (mine && Controls.Pressed(Act.VideoFullScreen)) fullScreen = !fullScreen;
			// Pause et avance/recul, pour qui a la main sur la lecture.
			var kb = Keyboard.current;
			if (mine && kb != null && !GameMenu.Visible && PlaybackClock.CanControl(p, NetworkManager.LocalClientId)) {
				if (kb.pKey.wasPressedThisFrame) ControlRpc(0);
				else if (kb.leftArrowKey.wasPressedThisFrame) ControlRpc(1);
				else if (kb.rightArrowKey.wasPressedThisFrame) ControlRpc(2);
			}
			// Muting is set before the prepared check, so a cut still applies while the player is
			// loading.
			if (sound != null) sound.mute = MutedAt(PlaybackClock.Position(p, Now));
			if (player == null || unreadable || !player.isPrepared) return;
			double position = PlaybackClock.Position(p, Now);
			if (p.State == PlaybackState.Playing) {
				if (!player.isPlaying) player.Play();
				// Seeking only when the drift warrants it keeps the player from stuttering on
				// every frame.
				if (PlaybackClock.NeedsSeek(player.time, p, Now)) player.time = position;
			} else if (player.isPlaying) {
				player.Pause();
				// On pause the frame snaps to the server's position, so every machine freezes on
				// the same image.
				player.time = position;
			}
		}
		/// <summary>Test : envoie la commande comme le clavier du poste le ferait, sans passer
		/// par les touches.</summary>
		public void TestControl(byte command) => ControlRpc(command);
		/// <summary>Vrai tant que le webm passe sur l'écran d'un moniteur de la coque.</summary>
		public bool OnScreen => screen != null;

		[Rpc(SendTo.Server)]
		private void ControlRpc(byte command, RpcParams rpcParams = default) {
			var c = Current.Value;
			var p = c.ToPlayback();
			// The server checks the sender again, since the key check in Update only runs on the
			// sender's own machine.
			if (p.State == PlaybackState.Stopped || !PlaybackClock.CanControl(p, rpcParams.Receive.SenderClientId)) return;
			double position = PlaybackClock.Position(p, Now);
			if (command == 0) {
				// Toggle: pausing marks the pause as wanted, and resuming clears the mark.
				userPaused = p.State == PlaybackState.Playing;
				p = userPaused ? PlaybackClock.Pause(p, Now) : PlaybackClock.Resume(p, Now);
			} else {
				// Command 1 goes back and any other non-zero command goes forward. From 25 s this
				// gives 15 s or 35 s.
				p = PlaybackClock.Seek(p, position + (command == 1 ? -SeekStep : SeekStep), Now);
			}
			Current.Value = State.From(p, c.At);
			Debug.Log($"CHAPTER_VIDEO commande {command} de {rpcParams.Receive.SenderClientId} : {p.Clip} {p.State} à {PlaybackClock.Position(p, Now):0} s");
		}

		private void Load(string clip, Vector3 at) {
			// On the server, Unload also clears userPaused, so a new clip never starts out as a
			// wanted pause.
			Unload();
			loaded = clip;
			unreadable = false;
			board = null;
			string sub = SubtitlePath(clip);
			// With no subtitle file the cues are empty. A storyboard's own lines replace them
			// below.
			subtitles = File.Exists(sub) ? Subtitles.Parse(File.ReadAllText(sub)) : new Subtitles();
			string file = Path.Combine(Folder, clip + ".webm");
			if (!File.Exists(file)) {
				// Pas de vidéo : le storyboard et ses répliques prennent sa place.
				unreadable = true;
				board = BoardOf(clip);
				if (board != null) {
					subtitles = board.Cues();
					Debug.Log($"CHAPTER_VIDEO archive provisoire {clip} ({board.Lines.Count} répliques)");
				} else Debug.LogWarning($"CHAPTER_VIDEO fichier absent : {file}");
				return;
			}
			// One texture is kept for every clip this source plays and released in OnDestroy.
			if (texture == null) texture = new RenderTexture(1280, 720, 0);
			// With no monitor within SameArea the image falls back to the overlay.
			screen = VideoScreen.Nearest(at, SameArea);
			if (screen != null) screen.Show(texture);
			Debug.Log("CHAPTER_VIDEO écran " + (screen != null ? screen.transform.parent.name : "aucun (incrustation)"));
			// Le son part du point de la source, spatialisé.
			var soundHost = new GameObject("Son de l'archive " + clip);
			soundHost.transform.position = at;
			sound = soundHost.AddComponent<AudioSource>();
			// The sound is mostly 3D, and linear rolloff makes it silent beyond 18 m.
			sound.spatialBlend = 0.85f;
			sound.minDistance = 2; sound.maxDistance = 18;
			sound.rolloffMode = AudioRolloffMode.Linear;
			ChannelVolume.Attach(sound, Channel.Videos);
			player = gameObject.AddComponent<VideoPlayer>();
			player.playOnAwake = false;
			player.isLooping = false;
			player.waitForFirstFrame = true;
			player.skipOnDrop = true;
			player.source = VideoSource.Url;
			player.url = file;
			player.renderMode = VideoRenderMode.RenderTexture;
			player.targetTexture = texture;
			player.audioOutputMode = VideoAudioOutputMode.AudioSource;
			// Track 0 goes through the AudioSource so mute and the channel volume apply to it.
			player.SetTargetAudioSource(0, sound);
			// An error after Prepare sends the overlay back to the black frame and stops playback
			// control.
			player.errorReceived += (_, message) => { unreadable = true; Debug.LogWarning("CHAPTER_VIDEO illisible : " + message); };
			player.Prepare();
		}
		private void Unload() {
			if (player != null) { player.Stop(); Destroy(player); player = null; }
			if (screen != null) { screen.Hide(); screen = null; }
			if (IsServer) userPaused = false;
			if (sound != null) { Destroy(sound.gameObject); sound = null; }
			loaded = null;
			subtitles = null;
			fullScreen = false;
			board = null;
		}

		/// <summary>
		/// La fiche du storyboard sur l'écran noir en attendant le webm : titre, source,
		/// date et description de la scène.
		/// </summary>
		private void Card(Rect r) {
			cardTitle ??= new(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
			cardText ??= new(GUI.skin.label) { fontSize = 16, richText = true, wordWrap = true, alignment = TextAnchor.MiddleLeft };
			// La fiche suit la taille du cadre.
			float scale = Mathf.Max(1f, r.width / 620f);
			cardTitle.fontSize = Mathf.RoundToInt(13 * scale);
			cardText.fontSize = Mathf.RoundToInt(16 * scale * GameSettings.SubtitleScale);
			var pane = new Rect(r.x + 16, r.y + 30, r.width - 32, r.height - 46);
			string head = "<color=#8fa3ad>ARCHIVE — PLAN PROVISOIRE</color>" +
				(string.IsNullOrEmpty(board.Title) ? "" : "   <b>« " + board.Title + " »</b>") +
				"\n<color=#c9d4da>" + board.Source + "  ·  " + board.Date + "</color>";
			GUI.Label(new Rect(pane.x, pane.y, pane.width, 44 * scale), head, cardTitle);
			GUI.Label(new Rect(pane.x, pane.y + 46 * scale, pane.width, pane.height - 46 * scale), "<i>" + board.Scene + "</i>", cardText);
		}
		private float LocalDistance(Vector3 at) {
			var me = NetworkManager.LocalClient?.PlayerObject;
			return me == null ? float.PositiveInfinity : Vector3.Distance(me.transform.position, at);
		}
		private void OnGUI() {
			HudSkin.Use();
			var c = Current.Value;
			if (c.Mode == 0 || loaded == null) return;
			// Hors de portée, rien ne s'affiche, sauf en plein écran.
			if (!fullScreen && LocalDistance(c.At) > ViewRange) return;
			style ??= new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true, richText = true };
			label ??= new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.UpperLeft };
			// Sur un moniteur de la coque l'image se voit sur l'objet lui-même : pas de cadre,
			// le label reste.
			bool onScreen = screen != null && !fullScreen;
			// The monitor rectangle has zero height. It only places the status line, and subtitles
			// use their own centred box.
			var r = fullScreen
				? new Rect(0, 0, Screen.width, Screen.height)
				: onScreen ? new Rect(Screen.width / 2f - 420, Screen.height - 230, 840, 0)
				: board != null ? new Rect(Screen.width - 640, 20, 620, 300)
				: new Rect(Screen.width - 500, 20, 480, 270);
			if (!onScreen) {
				GUI.color = Color.black;
				GUI.DrawTexture(r, Texture2D.whiteTexture);
				GUI.color = Color.white;
				if (!unreadable && texture != null && player != null && player.isPrepared)
					GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit);
				else if (board != null)
					Card(fullScreen ? new Rect(r.x + r.width * 0.2f, r.y + r.height * 0.2f, r.width * 0.6f, r.height * 0.45f) : r);
				else GUI.Label(r, "<i>image indisponible</i>", style);
			}

			// Statut et timecode au-dessus du cadre.
			var p = c.ToPlayback();
			double at = PlaybackClock.Position(p, Now);
			// A pause nobody here asked for, and this player cannot control, is shown as a pause
			// from distance.
			string paused = p.State == PlaybackState.Paused ? (userPaused || PlaybackClock.CanControl(p, NetworkManager.LocalClientId) ? Loc.L("  ❚❚ en pause") : Loc.L("  ❚❚ en pause (personne à portée)")) : "";
			string keys = PlaybackClock.CanControl(p, NetworkManager.LocalClientId) ? "   [P] pause  [←][→] 10 s" : "";
			GUI.Label(new Rect(r.x + 8, r.y + (onScreen ? -24 : 6), r.width - 16, 20),
				$"{p.Clip}  {at:0}/{p.Duration:0} s{paused}   " + Loc.L("[X] plein écran") + keys, label);

			var cue = subtitles?.At(at);
			// The box is still drawn when muted, even with no cue, so the mute notice has a
			// background.
			if (cue == null && !MutedAt(at)) return;
			style.fontSize = Mathf.RoundToInt(18 * GameSettings.SubtitleScale);
			Rect subtitleBox = fullScreen || onScreen ? new Rect(Screen.width / 2f - 420, Screen.height - 150, 840, 70) : new Rect(r.x, r.yMax + 4, r.width, 64);
			GUI.color = new Color(0, 0, 0, 0.6f);
			GUI.DrawTexture(subtitleBox, Texture2D.whiteTexture);
			GUI.color = Color.white;
			// While muted the notice replaces the cue text.
			if (MutedAt(at)) { GUI.Label(subtitleBox, Loc.L("[son coupé]"), style); return; }
			string text = (cue.Speaker != null ? "<b>" + cue.Speaker + "</b> — " : "") + TwistSubject.Apply(cue.Text,
				ChapterNet.Instance != null ? ChapterNet.Instance.TwistSlot.Value : -1);
			GUI.Label(subtitleBox, text, style);
		}
	}
}
