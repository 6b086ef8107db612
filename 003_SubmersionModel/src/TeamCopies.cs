/*
 * Team copies are campaign states kept as one JSON file per game seed in a shared directory,
 * alongside a packed form used for transfer. Save writes to a temporary file and then moves it
 * into place, and List reads back every copy it can parse, newest first. Adopt copies a copy's
 * state into a manual save slot through SaveSlots.Save. Pack and Unpack turn a state into
 * gzip-compressed UTF-8 JSON and back, and Split and Join cut those bytes into frames of bounded
 * size and reassemble them in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;

namespace Submersion.Model
{
    /// <summary>Une copie d'équipe déposée : son chemin, l'état qu'elle
    /// contient, la date de dernière écriture.</summary>
    public sealed class TeamCopyInfo
    {
        public string Path;
        public CampaignState State;
        public DateTime LastWrite;
    }

    public sealed class TeamCopies
    {
        private readonly string directory;

        public TeamCopies(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentNullException("directory");
            }
            this.directory = directory;
        }

        /// <summary>Le chemin d'une copie, d'après la graine de la
        /// partie.</summary>
        public string PathOf(int seed)
        {
            // The seed is cast to uint so a negative seed still gives a name made only of digits;
            // for example, seed -1 becomes copie_4294967295.json. Two states with the same seed
            // map to the same file, so the later Save replaces the earlier copy.
            return System.IO.Path.Combine(directory, "copie_" + ((uint)seed).ToString()
                               + ".json");
        }

        /// <summary>Publie l'état comme copie d'équipe (temporaire +
        /// remplacement).</summary>
        public void Save(CampaignState state)
        {
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }
            // Unlike SaveSlots, the constructor does not create the directory, so it is created
            // here before the first write.
            Directory.CreateDirectory(directory);
            string path = PathOf(state.Seed);
            string temp = path + ".tmp";
            File.WriteAllText(temp, state.ToJson());
            // File.Move throws when the destination already exists, so any previous copy is
            // deleted before the temporary file takes its place.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            File.Move(temp, path);
        }

        /// <summary>Les copies déposées, de la plus récente à la plus
        /// ancienne (celles qui ne se lisent pas sont ignorées).</summary>
        public IReadOnlyList<TeamCopyInfo> List()
        {
            var result = new List<TeamCopyInfo>();
            // A missing directory means no copy has been saved yet, and the result is an empty
            // list rather than an exception.
            if (!Directory.Exists(directory))
            {
                return result;
            }
            foreach (string path in Directory.GetFiles(directory, "copie_*.json"))
            {
                CampaignState state;
                try
                {
                    state = CampaignState.FromJson(File.ReadAllText(path));
                }
                catch (ContentException)
                {
                    continue;
                }
                catch (Newtonsoft.Json.JsonException)
                {
                    continue;
                }
                result.Add(new TeamCopyInfo
                {
                    Path = path,
                    State = state,
                    LastWrite = File.GetLastWriteTime(path)
                });
            }
            // The comparison is b against a, so the sort is descending and the most recently
            // written file comes first.
            result.Sort((a, b) => b.LastWrite.CompareTo(a.LastWrite));
            return result;
        }

        /// <summary>Adopte la copie dans l'emplacement donné (la copie
        /// reste adoptable tant qu'on ne l'efface pas).</summary>
        public static void Adopt(TeamCopyInfo copy, SaveSlots slots, int slot)
        {
            if (copy?.State == null)
            {
                throw new ArgumentNullException("copy");
            }
            // The slot number is checked by SaveSlots.PathOf, which throws outside 1..Count. The
            // copy's file stays in place afterwards.
            slots.Save(slot, copy.State);
        }

        /// <summary>Efface la copie.</summary>
        public void Delete(TeamCopyInfo copy)
        {
            if (copy == null)
            {
                return;
            }
            if (File.Exists(copy.Path))
            {
                File.Delete(copy.Path);
            }
        }

        /// <summary>L'emballage : JSON + compression gzip.</summary>
        public static byte[] Pack(CampaignState state)
        {
            byte[] raw = Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(state,
                                            Formatting.None));
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps the memory stream usable after the gzip stream is disposed.
                // Disposing the gzip stream first flushes the final compressed block and trailer,
                // so ToArray returns a complete archive.
                using (var gzip = new GZipStream(
                           memory, System.IO.Compression.CompressionLevel.Optimal,
                           leaveOpen: true))
                {
                    gzip.Write(raw, 0, raw.Length);
                }
                return memory.ToArray();
            }
        }

        /// <summary>Déballe un emballage reçu.</summary>
        public static CampaignState Unpack(byte[] packed)
        {
            using (var memory = new MemoryStream(packed))
            using (
                var gzip = new GZipStream(memory,
                                            CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                // Nothing is caught here, so corrupt gzip data or invalid JSON surfaces as an
                // exception to the caller.
                return CampaignState.FromJson(reader.ReadToEnd());
            }
        }

        /// <summary>Coupe un emballage en trames d'au plus
        /// <paramref name="size"/> octets (une trame vide si l'emballage
        /// est vide).</summary>
        public static List<byte[]> Split(byte[] data, int size)
        {
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }
            var parts = new List<byte[]>();
            // For example, 10 bytes with a size of 4 give frames of 4, 4 and 2 bytes; the last
            // frame takes whatever remains.
            for (int i = 0; i < data.Length; i += size)
            {
                var len = Math.Min(size, data.Length - i);
                var part = new byte[len];
                Array.Copy(data, i, part, 0, len);
                parts.Add(part);
            }
            // An empty input still yields one empty frame, so a sender always has at least one
            // frame to send.
            if (parts.Count == 0)
            {
                parts.Add(Array.Empty<byte>());
            }
            return parts;
        }

        /// <summary>Rejoint les morceaux d'un emballage ; null si l'un d'eux
        /// manque.</summary>
        public static byte[] Join(IReadOnlyList<byte[]> parts)
        {
            int total = 0;
            // The first pass rejects any null part before allocating, and the second pass
            // concatenates the parts in list order; frames of 4, 4 and 2 bytes rebuild a 10-byte
            // array.
            foreach (byte[] part in parts)
            {
                if (part == null)
                {
                    return null;
                }
                total += part.Length;
            }
            var data = new byte[total];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Array.Copy(part, 0, data, offset, part.Length);
                offset += part.Length;
            }
            return data;
        }
    }
}
