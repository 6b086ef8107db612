using System;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    // The narrow crossing between an entered floor's data and campaign memory.
    //
    // A floor does not know what a campaign is, and the campaign does not know how
    // a floor computes, so only the values handled here move between them.

    /// <summary>
    /// Memory into a floor, and the floor's declared carries back out.
    /// </summary>
    public static class CampaignBridge
    {
        /// <summary>Trust inputs. Only set where the floor declares them.</summary>
        public const string TrustEgideInput = "confiance_egide", TrustEchoInput = "confiance_echo";
        public const string RootVariable = "racine", StairsVariable = "escalier", UnbridledVariable = "debridage";

        /// <summary>Memory in: what an earlier floor learnt, as declared variables.</summary>
        public static void Enter(CampaignState state, FloorRuntime floor)
        {
            if (state == null) throw new ArgumentNullException("state");
            PuzzleEngine engine = (floor ?? throw new ArgumentNullException("floor")).Engine;
            // Trust goes to the director's variables and to the floor's own input names, each only
            // where declared and clamped to 0–10.
            SetIfDeclared(engine, AdvisorDirector.Trust("egide"), state.TrustEgide);
            SetIfDeclared(engine, AdvisorDirector.Trust("echo"), state.TrustEcho);
            SetIfDeclared(engine, TrustEgideInput, state.TrustEgide);
            SetIfDeclared(engine, TrustEchoInput, state.TrustEcho);
            // Any value other than false is written as 1.
            SetIfDeclared(engine, AdvisorDirector.Unbridled, state.EchoUnbridled != false ? 1 : 0);
        }

        /// <summary>Memory out: trust, Root when the stairs were taken, the unbridled
        /// flag, and every carry a floor declared. An undeclared variable is left
        /// alone.</summary>
        public static void Leave(CampaignState state, FloorRuntime floor)
        {
            if (state == null) throw new ArgumentNullException("state");
            PuzzleEngine engine = (floor ?? throw new ArgumentNullException("floor")).Engine;
            // Only declared variables are read, so a floor without them leaves the stored value
            // unchanged.
            if (engine.Has(AdvisorDirector.Trust("egide"))) state.TrustEgide = Clamp(engine.Get(AdvisorDirector.Trust("egide")));
            if (engine.Has(AdvisorDirector.Trust("echo"))) state.TrustEcho = Clamp(engine.Get(AdvisorDirector.Trust("echo")));
            // Root is taken only when the stairs variable is exactly 1.
            if (engine.Has(RootVariable) && engine.Has(StairsVariable) && engine.Get(StairsVariable) == 1)
                state.Root = engine.Get(RootVariable);
            // This only ever sets the flag; nothing here clears it.
            if (engine.Has(UnbridledVariable) && engine.Get(UnbridledVariable) == 1) state.EchoUnbridled = true;
            // A carry overwrites memory under the same key; when two declarations share a carry,
            // the later one wins.
            foreach (VarData declared in floor.Data.Vars)
                if (declared.Carry != null && engine.Has(declared.Id)) state.Memory[declared.Carry] = engine.Get(declared.Id);
        }

        private static void SetIfDeclared(PuzzleEngine e, string name, int value)
        {
            if (e.Has(name)) e.Set(name, Clamp(value));
        }

        /// <summary>
        /// For example, 12 becomes 10 and -3 becomes 0.
        /// </summary>
        private static int Clamp(int v) { return Math.Max(0, Math.Min(10, v)); }
    }
}
