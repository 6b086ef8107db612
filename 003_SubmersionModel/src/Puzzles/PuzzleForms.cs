using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Submersion.Model.Puzzles
{
    /// <summary>La forme retenue pour une énigme : la variable et sa valeur</summary>
    public sealed class PuzzleForm
    {
        public string Puzzle;
        public string Form;
    }

    /// <summary>Formes multiples des énigmes : chaque variable de <see cref="PuzzleData.Forms"/> prend l'une
    /// de ses valeurs, tirée de la graine de l'étage, et la note dans <see cref="PuzzleData.AppliedForms"/></summary>
    public static class PuzzleForms
    {
        public static List<PuzzleForm> Apply(PuzzleData data, int floorSeed)
        {
            var rng = new SeededRandom(floorSeed, 0x5EEDF0u);
            var applied = new List<PuzzleForm>();
            // Ordinal order keeps the draw independent of the dictionary's order.
            foreach (string name in data.Forms.Keys.OrderBy(k => k, System.StringComparer.Ordinal))
            {
                List<int> values = data.Forms[name];
                VarData decl = data.Vars.FirstOrDefault(v => v.Id == name);
                if (values == null || values.Count == 0 || decl == null) continue;
                int value = values[rng.Next(values.Count)];
                // The form replaces whatever source the variable had.
                decl.Init = value; decl.Pick = null; decl.Range = null; decl.Draw = null; decl.Derive = null;
                string form = value.ToString(CultureInfo.InvariantCulture);
                data.AppliedForms[name] = form;
                applied.Add(new PuzzleForm { Puzzle = name, Form = form });
            }
            return applied;
        }
    }
}
