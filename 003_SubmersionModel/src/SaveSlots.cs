using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Submersion.Model
{
    /// <summary>Un emplacement de sauvegarde manuelle : son rang, s'il
    /// existe, l'étage et la date de dernière écriture.</summary>
    public sealed class SaveSlotInfo
    {
        public int Index;
        public bool Exists;
        public string Floor;
        public DateTime LastWrite;
    }

    public sealed class SaveSlots
    {
        /// <summary>Nombre d'emplacements.</summary>
        public const int Count = 3;

        private readonly string directory;

        public SaveSlots(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            this.directory = directory;
            Directory.CreateDirectory(directory);
        }

        /// <summary>Le chemin de l'emplacement (1..Count).</summary>
        public string PathOf(int index)
        {
            // Slots are 1-based, so 1 to 3 map to campagne_1.json through campagne_3.json.
            // Invariant culture keeps the digits independent of locale.
            if (index < 1 || index > Count)
            {
                throw new ArgumentOutOfRangeException(
                    "index", index,
                    "emplacement attendu entre 1 et "
                    + Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            return System.IO.Path.Combine(directory, "campagne_" + index.ToString(
                               System.Globalization.CultureInfo.InvariantCulture)
                           + ".json");
        }

        /// <summary>Le chemin du filet <c>.bak</c>.</summary>
        public static string BackupOf(string path)
        {
            return path + ".bak";
        }

        /// <summary>Sauvegarde l'état dans l'emplacement donné (écrit d'abord
        /// dans un fichier temporaire, quand l'écriture réussit elle remplace
        /// le fichier d'origine — un crash à mi-écriture ne corrompt pas la
        /// sauvegarde existante ; l'ancienne version est gardée dans le
        /// filet <c>.bak</c>).</summary>
        public void Save(int index, CampaignState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            string path = PathOf(index);
            string temp = path + ".tmp";
            // The temp file is written in full before the slot file is touched, so a failure while
            // serializing or writing leaves the slot and its .bak as they were.
            File.WriteAllText(temp, state.ToJson());
            if (File.Exists(path))
            {
                // The previous save goes to .bak before it is replaced, so .bak holds the version
                // before the latest save.
                File.Copy(path, BackupOf(path), overwrite: true);
            }
            if (File.Exists(path))
            {
                // File.Move does not overwrite on .NET Standard, hence the delete first.
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        /// <summary>Charge l'état dans l'emplacement donné, null s'il
        /// est vide ou illisible (fichier principal puis filet).</summary>
        public CampaignState Load(int index)
        {
            string path = PathOf(index);
            // A slot counts as empty when its main file is missing, even if a .bak remains. The
            // backup is only tried when the main file exists but fails to parse.
            if (!File.Exists(path))
            {
                return null;
            }
            return Read(path) ?? Read(BackupOf(path));
        }

        /// <summary>Charge un état depuis un fichier quelconque, null s'il
        /// est absent ou illisible.</summary>
        private static CampaignState Read(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Only content and JSON errors are caught, so I/O errors such as a locked file still
            // propagate.
            try
            {
                return CampaignState.FromJson(File.ReadAllText(path));
            }
            catch (ContentException)
            {
                return null;
            }
            catch (Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>Déplace un ancien fichier de sauvegarde dans
        /// l'emplacement 1 — quand il existe et que l'emplacement 1 est
        /// encore vide.</summary>
        public bool AdoptLegacy(string legacyPath)
        {
            if (string.IsNullOrEmpty(legacyPath) || !File.Exists(legacyPath))
            {
                return false;
            }
            // An existing slot 1 is never overwritten.
            if (File.Exists(PathOf(1)))
            {
                return false;
            }
            File.Move(legacyPath, PathOf(1));
            return true;
        }

        /// <summary>L'emplacement où une nouvelle partie s'engage : le premier
        /// vide, sinon le plus ancien (à écraser).</summary>
        public int ForNewGame()
        {
            SaveSlotInfo oldest = null;
            // Slots are scanned in index order, so the lowest-numbered empty slot wins. When all
            // slots exist, oldest is already set, so the last line never sees null.
            foreach (SaveSlotInfo slot in List())
            {
                if (!slot.Exists)
                {
                    return slot.Index;
                }
                if (oldest == null
                    || slot.LastWrite < oldest.LastWrite)
                {
                    oldest = slot;
                }
            }
            return oldest.Index;
        }

        /// <summary>Efface l'emplacement.</summary>
        public void Delete(int index)
        {
            string path = PathOf(index);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>Les emplacements, du premier au dernier, avec l'étage
        /// et la date de dernière écriture de ceux qui existent.</summary>
        public IReadOnlyList<SaveSlotInfo> List()
        {
            var result = new List<SaveSlotInfo>(Count);
            for (int i = 1; i <= Count; i++)
            {
                string path = PathOf(i);
                var info = new SaveSlotInfo { Index = i, Exists = File.Exists(path) };
                if (info.Exists)
                {
                    // Floor comes from a full load that falls back to .bak. A slot that can't be
                    // read still Exists, with a null Floor.
                    info.Floor = Load(i)?.Floor;
                    info.LastWrite = File.GetLastWriteTime(path);
                }
                result.Add(info);
            }
            return result;
        }

        public string Label(int index)
        {
            if (index < 1 || index > Count)
            {
                throw new ArgumentOutOfRangeException(
                    "index", index,
                    "emplacement attendu entre 1 et "
                    + Count.ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
            }
            // A slot whose main file and backup both fail to parse is labelled empty even though
            // its file exists.
            CampaignState state = Load(index);
            if (state == null)
            {
                return "Emplacement " + index
                       + " — vide";
            }
            // The date is that of the main file, even when the state came from .bak.
            string date = File.GetLastWriteTime(PathOf(index))
                .ToString("dd/MM HH:mm",
                          CultureInfo.InvariantCulture);
            return "Emplacement " + index + " — "
                   + state.Summary() + " — " + date;
        }

        /// <summary>L'emplacement à reprendre par défaut : celui écrit le
        /// plus récemment, null si aucun n'existe.</summary>
        public SaveSlotInfo MostRecent()
        {
            SaveSlotInfo best = null;
            foreach (SaveSlotInfo slot in List())
            {
                if (!slot.Exists)
                {
                    continue;
                }
                // Strict comparison, so on equal timestamps the lower index is kept.
                if (best == null || slot.LastWrite > best.LastWrite)
                {
                    best = slot;
                }
            }
            return best;
        }
    }
}
