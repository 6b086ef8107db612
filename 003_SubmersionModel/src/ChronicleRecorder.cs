/*
 * Turns one puzzle Effect into at most one Chronicle fact stamped with the given seconds. Effect
 * names are tested in turn and the first match wins. A name that is not matched adds nothing, and
 * so does an effect with fewer arguments than its fact needs.
 */
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// Transcrit les effets d'énigme en faits de la chronique.
    /// </summary>
    public static class ChronicleRecorder
    {
        public static void Observe(Chronicle chronicle, Effect effect,
            int seconds, string actor = null)
        {
            string name = effect.Name;
            // Each argument count is checked before any Str call reads that index. For example, a
            // "trap" effect with a single argument records nothing.
            if (name == "trap" && effect.Args.Length >= 2)
            {
                string room = effect.Str(0), kind = effect.Str(1);
                // A null or empty actor gives the anonymous fact; otherwise the actor is added as
                // a third detail under a distinct fact name.
                if (string.IsNullOrEmpty(actor)) chronicle.Add(seconds, "trap_sprung", room, kind);
                else chronicle.Add(seconds, "trap_sprung_by", room, kind, actor);
            }
            else if (name == "trap_avoided" && effect.Args.Length >= 1)
            {
                chronicle.Add(seconds, "trap_avoided", effect.Str(0));
            }
            else if (name == "condemn" && effect.Args.Length >= 2)
            {
                string room = effect.Str(0);
                // The second argument selects the outcome; a value other than the three cases
                // below records nothing.
                switch (effect.Str(1))
                {
                    case "condemned":
                        chronicle.Add(seconds, "room_condemned", room);
                        break;
                    case "reclaimed":
                        // A third argument equal to "occupied" selects the occupied variant; any
                        // other value falls back to the plain reclaim fact.
                        if (effect.Str(2) == "occupied") chronicle.Add(seconds, "room_reclaimed_occupied", room);
                        else chronicle.Add(seconds, "room_reclaimed", room);
                        break;
                    case "spared":
                        chronicle.Add(seconds, "room_spared", room);
                        break;
                }
            }
            else if (name == "incident" && effect.Args.Length >= 2)
            {
                chronicle.Add(seconds, "incident", effect.Str(0), effect.Str(1));
            }
            else if (name == "end_chapter")
            {
                // This is the only case that reads no argument, so an end_chapter effect with an
                // empty argument list is still recorded.
                chronicle.Add(seconds, "floor_cleared");
            }
            else if (name == "video" && effect.Args.Length >= 2 && effect.Str(0) == "unlock")
            {
                // Only video effects whose first argument is "unlock" are recorded, and the second
                // argument becomes the fact's detail.
                chronicle.Add(seconds, "archive_found", effect.Str(1));
            }
            else if (name == "fail" && effect.Args.Length >= 1)
            {
                chronicle.Add(seconds, "section_failed", effect.Str(0));
            }
            else if (name == "cancel_late" && effect.Args.Length >= 1)
            {
                chronicle.Add(seconds, "cancel_late", effect.Str(0));
            }
            else if (name == "restore" && effect.Args.Length >= 1)
            {
                chronicle.Add(seconds, "archive_restored", effect.Str(0));
            }
            else if (name == "down" && effect.Args.Length >= 1)
            {
                chronicle.Add(seconds, "player_down", effect.Str(0));
            }
            else if (name == "revive" && effect.Args.Length >= 2)
            {
                string player = effect.Str(0), rescuer = effect.Str(1);
                // The order is the revived player, then the rescuer.
                chronicle.Add(seconds, "player_revived", player, rescuer);
            }
        }
    }
}
