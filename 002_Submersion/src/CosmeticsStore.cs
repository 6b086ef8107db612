using System;
using System.IO;
using UnityEngine;
using Submersion.Model;

namespace Submersion
{
    /// <summary>
    /// Catalogue cosmétique et profil local du joueur, un fichier texte écrit par le jeu.
    /// </summary>
    public static class CosmeticsStore
    {
        static Submersion.Model.CosmeticCatalog catalog;
        static Submersion.Model.PlayerProfile profile;
        /// La source : ChapterNet de la scène s'il y est, sinon celui du prefab de GameBootstrap.
        static ChapterNet source;
        static ChapterNet Source
        {
            get
            {
                // Cached once found. Unity's == treats a destroyed object as null, so a destroyed
                // source is looked up again.
                if (source == null) source = ChapterNet.Instance != null ? ChapterNet.Instance :
                    UnityEngine.Object.FindFirstObjectByType<GameBootstrap>()?.ChapterPrefab?.GetComponent<ChapterNet>();
                return source;
            }
        }
        public static CosmeticCatalog Catalog
        {
            get
            {
                if (catalog != null) return catalog;
                var asset = Source?.CosmeticsJson;
                // An empty catalog is returned without caching, so a source found later can still
                // load the real one.
                if (asset == null) return new CosmeticCatalog();
                return catalog = CosmeticCatalog.Parse(asset.text);
            }
        }
        // En essai (--chapter-test), le profil va dans un dossier à part pour ne pas toucher le vrai.
        static string Path => System.IO.Path.Combine(
            CommandLine.Has("--chapter-test") ? System.IO.Path.Combine(Application.persistentDataPath, "essais")
                : Application.persistentDataPath,
            "profil.json");

        public static PlayerProfile Profile
        {
            get
            {
                if (profile != null) return profile;
                // A missing file passes null to Parse. Only IOException falls back to a default
                // profile; other exceptions propagate.
                try { profile = PlayerProfile.Parse(File.Exists(Path) ? File.ReadAllText(Path) : null); }
                catch (IOException) { profile = new PlayerProfile(); }
                return profile;
            }
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // The old file is removed only after the new text is fully written to .tmp.
                File.WriteAllText(Path + ".tmp", Profile.Save());
                if (File.Exists(Path)) File.Delete(Path);
                File.Move(Path + ".tmp", Path);
            }
            catch (IOException e) { Debug.LogWarning("CHAPTER_PROFILE écriture impossible : " + e.Message); }
        }

        /// <summary>
        /// A null cosmetic gives an empty name. Without a source, the id is shown in place of the
        /// localised name.
        /// </summary>
        public static string Name(Cosmetic c) => c == null ? "" : (Source != null ? Source.Text(c.Name) : c.Id);

        /// <summary>La teinte d'un objet cosmétique, ou la couleur de repli.</summary>
        public static Color ColorOf(Cosmetic c, Color fallback) =>
            c != null && CosmeticCatalog.TryColor(c.Color, out var r, out var g, out var b)
                ? new Color(r, g, b) : fallback;
    }
}
