using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Submersion.Model.Puzzles
{
    // Clavier à mot de passe : l'utilisateur saisit un mot encodé, on le compare au mot attendu.
    // Le mot juste émet "ok" ; le mot faux émet "ko". Chaque saisie compte une tentative.
    public sealed class WordKeypad : DeviceType
    {
        public override string Name { get { return "word_keypad"; } }
        public override string[] Params { get { return new[] { "answer!" }; } }
        public override string[] Actions { get { return new[] { "submit" }; } }
        public override string[] Events
        {
            get { return new[] { "submitted", "ok", "ko", "solved", "refused" }; }
        }

        public override IEnumerable<(string, int)> State(DeviceData d)
        {
            return new[] { ("solved", 0), ("attempts", 0), ("last", 0) };
        }

        public override UseResult Use(DeviceContext d, string action, int value)
        {
            if (action != "submit") return UseResult.UnknownAction;

            JToken raw = d.Param("answer");
            // A string answer is encoded before the comparison. Any other form is read as an int,
            // with 0 as the default.
            int expected = raw != null && raw.Type == JTokenType.String
                ? WordCode.Encode((string) raw)
                : d.Int("answer", 0);

            // Both sides must be valid codes, so an invalid answer refuses every entry, even an
            // equal one.
            bool ok = WordCode.IsValid(value) && WordCode.IsValid(expected) && value == expected;

            // State is written before any event is emitted, and solved is never cleared here.
            d.Set("last", value);
            d.Set("attempts", d.Get("attempts") + 1);
            if (ok) d.Set("solved", 1);

            // Every submission emits three events in this fixed order.
            d.Emit("submitted", value);
            d.Emit(ok ? "ok" : "ko", value);
            d.Emit(ok ? "solved" : "refused", value);

            return ok ? UseResult.Done : UseResult.Refused;
        }
    }
}
