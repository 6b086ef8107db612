using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Submersion
{
    /// Les préférences du joueur. Elles vivent avec le poste, comme les
    /// touches : aucune progression n'y est engagée.
    public static class GameSettings
    {
        /// <summary>
        /// Raised after every setter, once the value is saved and Apply has run, so listeners see
        /// settings already in effect.
        /// </summary>
        public static event System.Action Changed;

        /// <summary>
        /// Every read goes back to PlayerPrefs; only the accessibility options are cached.
        /// </summary>
        private static float F(string key, float def)
        {
            return PlayerPrefs.GetFloat("reglage." + key, def);
        }

        private static int I(string key, int def)
        {
            return PlayerPrefs.GetInt("reglage." + key, def);
        }

        private static void Set(string key, float v)
        {
            PlayerPrefs.SetFloat("reglage." + key, v);
            Save();
        }

        private static void Set(string key, int v)
        {
            PlayerPrefs.SetInt("reglage." + key, v);
            Save();
        }

        /// <summary>
        /// The order matters: save first, then apply, then notify, so subscribers never act on a
        /// state not yet applied.
        /// </summary>
        private static void Save()
        {
            PlayerPrefs.Save();
            Apply();
            Changed?.Invoke();
        }

        public static float Master
        {
            get => F("volume.general", 0.8f);
            set => Set("volume.general", Mathf.Clamp01(value));
        }

        /// <summary>
        /// The key uses the channel's enum name. Defaults are 0.7 for music, 0.8 for ambience and 1
        /// for every other channel.
        /// </summary>
        public static float Volume(Channel c)
        {
            string k = "volume." + c;
            switch (c)
            {
                case Channel.Music:
                    return F(k, 0.7f);
                case Channel.Ambience:
                    return F(k, 0.8f);
                default:
                    return F(k, 1f);
            }
        }

        public static void SetVolume(Channel c, float v)
        {
            Set("volume." + c, Mathf.Clamp01(v));
        }

        public static FullScreenMode ScreenMode
        {
            get => (FullScreenMode)I("ecran.mode", (int)FullScreenMode.FullScreenWindow);
            set => Set("ecran.mode", (int)value);
        }

        /// La mesure choisie parmi `Resolutions` : -1, ou un rang hors de la
        /// liste, garde la résolution courante de l'écran.
        public static int ResolutionIndex
        {
            get => I("ecran.resolution", -1);
            set => Set("ecran.resolution", value);
        }

        public static bool VSync
        {
            get => I("ecran.vsync", 1) == 1;
            set => Set("ecran.vsync", value ? 1 : 0);
        }

        public static int Quality
        {
            // With nothing stored, the default is the current level, so Apply sees no difference
            // and changes nothing.
            get => I("ecran.qualite", QualitySettings.GetQualityLevel());
            set => Set("ecran.qualite", value);
        }

        public static float Brightness
        {
            get => F("ecran.luminosite", 0f);
            set => Set("ecran.luminosite", Mathf.Clamp(value, -1f, 1f));
        }

        public static bool FilmGrain
        {
            get => I("ecran.grain", 1) == 1;
            set => Set("ecran.grain", value ? 1 : 0);
        }

        public static bool ChromaticAberration
        {
            get => I("ecran.aberration", 1) == 1;
            set => Set("ecran.aberration", value ? 1 : 0);
        }

        public static bool MotionBlur
        {
            get => I("ecran.flou", 0) == 1;
            set => Set("ecran.flou", value ? 1 : 0);
        }

        /// Les effets d'écran qui montrent l'état du plongeur.
        public static bool StateEffects
        {
            get => I("ecran.etat", 1) == 1;
            set => Set("ecran.etat", value ? 1 : 0);
        }

        public static float FieldOfView
        {
            get => F("jeu.fov", 70f);
            set => Set("jeu.fov", Mathf.Clamp(value, 55f, 100f));
        }

        public static float Sensitivity
        {
            get => F("jeu.sensibilite", 0.12f);
            set => Set("jeu.sensibilite", Mathf.Clamp(value, 0.03f, 0.4f));
        }

        public static bool InvertY
        {
            get => I("jeu.inverser", 0) == 1;
            set => Set("jeu.inverser", value ? 1 : 0);
        }

        public static bool FirstPersonByDefault
        {
            get => I("jeu.premiere", 1) == 1;
            set => Set("jeu.premiere", value ? 1 : 0);
        }

        /// Trois options d'accessibilité, gardées ensemble sous une seule
        /// clé, en JSON.
        private static Submersion.Model.AccessibilityOptions access;

        /// <summary>
        /// Read once, then the same instance is mutated by every setter below.
        /// </summary>
        public static Submersion.Model.AccessibilityOptions Accessibility =>
            access ?? (access = Submersion.Model.AccessibilityOptions.FromJson(
                PlayerPrefs.GetString("reglage.accessibilite", "")));

        private static void SaveAccessibility()
        {
            // The whole object is written back, so changing one option rewrites all three.
            PlayerPrefs.SetString("reglage.accessibilite", Accessibility.ToJson());
            Save();
        }

        public static bool HoldToggle
        {
            get => Accessibility.HoldToggle;
            set { Accessibility.HoldToggle = value; SaveAccessibility(); }
        }

        public static bool ReduceFlashes
        {
            get => Accessibility.ReduceFlashes;
            set { Accessibility.ReduceFlashes = value; SaveAccessibility(); }
        }

        public static bool DangerDirections
        {
            get => Accessibility.DangerDirections;
            set { Accessibility.DangerDirections = value; SaveAccessibility(); }
        }

        public static string Language
        {
            // The value is normalised on both read and write, so a stored value is normalised even
            // if it was written another way.
            get => Submersion.Model.Localisation.Normalise(
                PlayerPrefs.GetString("reglage.langue", "fr"));
            set { PlayerPrefs.SetString("reglage.langue", Submersion.Model.Localisation.Normalise(value)); Save(); }
        }

        public static float SubtitleScale
        {
            get => F("jeu.soustitres", 1f);
            set => Set("jeu.soustitres", Mathf.Clamp(value, 0.8f, 1.6f));
        }

        /// Les mesures qu'Unity sait afficher, dédoublées par définition (on
        /// garde la fréquence la plus haute de chacune), rangées de la plus
        /// petite à la plus grande.
        public static Resolution[] Resolutions =>
            Screen.resolutions
                .GroupBy(r => (r.width, r.height))
                .Select(g => g.OrderByDescending(r => r.refreshRateRatio.value).First())
                .OrderBy(r => r.width)
                .ThenBy(r => r.height)
                .ToArray();

        /// Les essais lancés en ligne de commande jouent sans le son.
        public static bool TestMuted => CommandLine.Has("--chapter-test")
            || CommandLine.Has("--advisor-test");

        /// <summary>
        /// Blocks re-entry while Apply runs. It is cleared in finally so an exception does not
        /// leave it stuck.
        /// </summary>
        private static bool applying;

        /// Fait d'un poste réglé dans ses réglages ce qu'il est réellement.
        public static void Apply()
        {
            if (applying)
            {
                // Un appel imbriqué ne refait pas le travail en cours.
                return;
            }
            applying = true;
            try
            {
                AudioListener.volume = TestMuted ? 0f : Master;
                // A stored level past the end of the quality list is ignored.
                if (QualitySettings.GetQualityLevel() != Quality
                    && Quality < QualitySettings.names.Length)
                {
                    QualitySettings.SetQualityLevel(Quality, true);
                }
                QualitySettings.vSyncCount = VSync ? 1 : 0;
                // Batch mode has no screen to resize.
                if (!Application.isBatchMode)
                {
                    var modes = Resolutions;
                    // With three modes, index 5 or -1 keeps the window's size when windowed,
                    // otherwise Screen.currentResolution.
                    Resolution r = ResolutionIndex >= 0 && ResolutionIndex < modes.Length
                        ? modes[ResolutionIndex]
                        : ScreenMode == FullScreenMode.Windowed
                            ? new Resolution { width = Screen.width, height = Screen.height }
                            : Screen.currentResolution;
                    // Apply runs after every setting change. This check keeps a volume change from
                    // resetting the display.
                    if (Screen.fullScreenMode != ScreenMode
                        || Screen.width != r.width || Screen.height != r.height)
                    {
                        Screen.SetResolution(r.width, r.height, ScreenMode);
                    }
                }
                ApplyBrightness();
            }
            finally
            {
                applying = false;
            }
        }

        /// La luminosité se pose sur l'exposition de base de la mise en
        /// scène, jamais sur elle : c'est ce qui nous permet de revenir en
        /// arrière sans redémarrer.
        private static float? baseExposure;

        public static void ApplyBrightness()
        {
            // Tous les volumes globaux qui ne sont pas ceux des effets d'écran
            // reçoivent le réglage, posé sur la première exposition lue.
            foreach (var volume in Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
            {
                // Volumes owned by ScreenEffects, local volumes, and profiles without
                // ColorAdjustments are left untouched.
                if (ScreenEffects.Owns(volume) || !volume.isGlobal || volume.profile == null
                    || !volume.profile.TryGet(out ColorAdjustments color))
                {
                    continue;
                }
                // The first exposure read becomes the base for every volume afterwards. With a
                // base of 0.5, brightness -0.3 gives 0.2; moving to +0.3 then gives 0.8, not 0.5.
                float baseValue = baseExposure ?? (baseExposure = color.postExposure.value).Value;
                color.postExposure.Override(baseValue + Brightness);
            }
        }
    }

    /// Ramène un haut-parleur sur son canal. Le volume de départ est celui du
    /// réglage de l'auteur : l'échelon du joueur se pose par-dessus, sans rien
    /// y perdre, et se recalcule au lieu d'accumuler les erreurs d'arrondi.
    public sealed class ChannelVolume : MonoBehaviour
    {
        public Channel Channel;
        public float Base = 1f;
        AudioSource source;

        /// <summary>
        /// The current source volume becomes Base. Attaching twice to one source adds a second
        /// component whose Base is already scaled.
        /// </summary>
        public static void Attach(AudioSource source, Channel channel)
        {
            if (source == null)
            {
                return;
            }
            // AddComponent runs OnEnable before source is set, so that Refresh does nothing; the
            // explicit Refresh below does the work.
            var c = source.gameObject.AddComponent<ChannelVolume>();
            c.source = source;
            c.Channel = channel;
            c.Base = source.volume;
            c.Refresh();
        }

        void OnEnable()
        {
            GameSettings.Changed += Refresh;
            Refresh();
        }

        void OnDisable()
        {
            // Changed is static; without this, disabled or destroyed components would stay
            // subscribed.
            GameSettings.Changed -= Refresh;
        }

        void Refresh()
        {
            if (source != null)
            {
                // Always recomputed from Base: a Base of 0.5 on music at 0.7 gives 0.35, however
                // often it refreshes.
                source.volume = Base * GameSettings.Volume(Channel);
            }
        }
    }
}
