using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>File des vidéos à jouer en série.
    /// Les doublons sont ignorés tant que la vidéo attend dans la file ; la
    /// capacité est bornée.</summary>
    public sealed class PlaybackQueue
    {
        private readonly Queue<string> _items;
        private readonly int _capacity;
        /// <summary>
        /// Mirror of _items for constant-time duplicate checks; both must change together.
        /// </summary>
        private readonly HashSet<string> _seen;

        public PlaybackQueue(int capacity = 8)
        {
            if (capacity < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(capacity), "La capacité doit être ≥ 1.");
            }
            _capacity = capacity;
            _items = new Queue<string>();
            // Ordinal: clip names differing only by case are distinct.
            _seen = new HashSet<string>(StringComparer.Ordinal);
        }

        public int Count => _items.Count;
        public int Capacity => _capacity;

        /// <summary>Ajoute une vidéo ; refuse un nom vide, un doublon attendant ou une file pleine.</summary>
        public bool Enqueue(string clip)
        {
            if (string.IsNullOrWhiteSpace(clip))
            {
                return false;
            }
            // Duplicates are refused only while waiting; a clip can be queued again once dequeued.
            if (_seen.Contains(clip))
            {
                return false;
            }
            // A full queue refuses the new clip rather than dropping the oldest.
            if (_items.Count >= _capacity)
            {
                return false;
            }
            _items.Enqueue(clip);
            _seen.Add(clip);
            return true;
        }

        /// <summary>Retire la prochaine vidéo, ou <c>null</c> si la file est vide.</summary>
        public string Dequeue()
        {
            if (_items.Count == 0)
            {
                return null;
            }
            string next = _items.Dequeue();
            // Frees the name so the clip can be queued again.
            _seen.Remove(next);
            return next;
        }

        public bool Contains(string clip)
        {
            if (string.IsNullOrWhiteSpace(clip))
            {
                return false;
            }
            return _seen.Contains(clip);
        }

        public void Clear()
        {
            _items.Clear();
            _seen.Clear();
        }
    }
}
