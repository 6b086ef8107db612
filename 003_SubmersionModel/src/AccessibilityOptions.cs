using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Submersion.Model.Puzzles;

namespace Submersion.Model
{
    /// <summary>
    /// The player's accessibility settings, stored as a JSON document.
    /// A missing or malformed document reads as the defaults.
    /// </summary>
    public sealed class AccessibilityOptions
    {
        /// <summary>
        /// JSON names are the stored keys; renaming one makes older documents fall back to that
        /// field's default.
        /// </summary>
        [JsonProperty("holdToggle")] public bool HoldToggle = false;
        /// <summary>Clamped to 0.75–2.0.</summary>
        [JsonProperty("subtitleScale")] public double SubtitleScale = 1.0;
        [JsonProperty("reduceFlashes")]
        public bool ReduceFlashes = false;
        [JsonProperty("headBob")] public bool HeadBob = true;
        [JsonProperty("dangerDirections")] public bool DangerDirections = true;

        public AccessibilityOptions() { }

        /// <summary>
        /// Only SubtitleScale has a range. For example, 3.0 reads back as 2.0 and 0.5 as 0.75.
        /// </summary>
        public void Clamp()
        {
            if (SubtitleScale < 0.75) SubtitleScale = 0.75;
            if (SubtitleScale > 2.0) SubtitleScale = 2.0;
        }

        /// <summary>
        /// Writes the values as they stand; the range is enforced on read, in FromJson.
        /// </summary>
        public string ToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static AccessibilityOptions FromJson(string json)
        {
            // Fields are copied into a fresh instance, so a property absent from the document
            // keeps its initializer default.
            var o = new AccessibilityOptions();
            if (string.IsNullOrWhiteSpace(json)) return o;
            try
            {
                // A literal "null" document deserializes to null and leaves the defaults.
                var r = JsonConvert.DeserializeObject<AccessibilityOptions>(json);
                if (r != null)
                {
                    o.HoldToggle = r.HoldToggle;
                    o.SubtitleScale = r.SubtitleScale;
                    o.ReduceFlashes = r.ReduceFlashes;
                    o.HeadBob = r.HeadBob;
                    o.DangerDirections = r.DangerDirections;
                }
            }
            catch { /* a document with a bad shape is defaults */ }
            // Clamp runs on every path, including the defaults and a failed parse, so every
            // returned scale is in range.
            o.Clamp();
            return o;
        }
    }




    // Two AI advisors, ÉGIDE and Echo, that propose changes to the floor's devices.
    // A proposal requests one device action and a spoken line, nothing more: the
    // ordinary device rules decide whether the change succeeds. Delay and warning
    // are deliberate. What a proposal may target is checked at load, and anything
    // outside that fails. There is deliberately no random source in here.

    public sealed class AdvisorProposalData
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("floor")] public string Floor;
        [JsonProperty("ai")] public string Ai;
        [JsonProperty("station")] public string Station;
        [JsonProperty("target")] public string Target;
        [JsonProperty("action")] public string Action;
        [JsonProperty("value")] public JToken Value;
        /// <summary>Condition for the proposal to start and to go through.</summary>
        [JsonProperty("when")] public JToken When;
        /// <summary>Spoken when the proposal is announced.</summary>
        [JsonProperty("announce")] public string Announce;
        /// <summary>Spoken with the warning before an accepted proposal finishes.</summary>
        [JsonProperty("consequence")] public string Consequence;
        /// <summary>ÉGIDE only.</summary>
        [JsonProperty("trapped")] public bool Trapped = false;
        /// <summary>Reported with a trap that went through.</summary>
        [JsonProperty("witness")] public string Witness;
        [JsonProperty("cost")] public string Cost;
        [JsonProperty("costValue")] public int CostValue = 0;
    }

    /// <summary>
    /// Proposal state and due times live in engine variables. Only this Step's accept and cancel
    /// requests and the pending effects are held here.
    /// </summary>
    public sealed class AdvisorDirector
    {
        /// <summary>
        /// Seconds; converted to ticks with engine.TickRate whenever a due time is set.
        /// </summary>
        public const int NoticeSeconds = 10;
        public const int OfferSeconds = 30;
        public const int MaxActive = 4;

        public const string Maintenance = "advisor.maintenance";
        public const string Security = "advisor.security";
        public const string Unbridled = "advisor.echo.unbridled";

        private readonly PuzzleEngine engine;
        private readonly List<AdvisorProposalData> proposals;
        private readonly HashSet<string> accepted = new HashSet<string>();
        private readonly HashSet<string> cancelled = new HashSet<string>();
        private readonly List<Effect> effects = new List<Effect>();

        /// <summary>The declared proposals, in document order.</summary>
        public IReadOnlyList<AdvisorProposalData> Proposals
        {
            get { return proposals; }
        }

        /// <summary>
        /// Due times and Remaining are in ticks, not seconds.
        /// </summary>
        private int Now { get { return engine.Get("tick"); } }

        public static string Key(string id, string field) { return "advisor." + id + "." + field; }
        public static string Trust(string ai) { return "advisor.trust." + ai; }

        /// <summary>
        /// Every variable this director owns, in the order a floor declares them. The
        /// caller builds the engine; this contributes its names and nothing else.
        /// </summary>
        public static IEnumerable<string> Variables(IEnumerable<AdvisorProposalData> proposals)
        {
            // The three flags and two trusts come first, then each proposal's state and due in
            // proposal order.
            yield return Maintenance; yield return Security; yield return Unbridled;
            yield return Trust("echo"); yield return Trust("egide");
            foreach (var p in proposals) { yield return Key(p.Id, "state"); yield return Key(p.Id, "due"); }
        }

        public AdvisorDirector(PuzzleEngine engine, IEnumerable<AdvisorProposalData> proposals)
        {
            this.engine = engine ?? throw new ArgumentNullException("engine");
            this.proposals = proposals.ToList();
            // Duplicate ids would share the same state and due variables. This runs before the
            // per-proposal checks, so two blank ids report as a duplicate.
            if (this.proposals.Select(p => p.Id).Distinct().Count() != this.proposals.Count)
                throw new ContentException("Propositions : identifiant dupliqué");
            foreach (var p in this.proposals)
            {
                if (string.IsNullOrWhiteSpace(p.Id) || p.Ai != "egide" && p.Ai != "echo")
                    throw new ContentException("Proposition : identifiant ou IA invalide");
                if (p.Trapped && p.Ai != "egide")
                    throw new ContentException(p.Id + " : seule ÉGIDE piège");
                if (string.IsNullOrWhiteSpace(p.Announce) || string.IsNullOrWhiteSpace(p.Consequence))
                    throw new ContentException(p.Id + " : annonce et conséquence obligatoires");
                if (!engine.HasDevice(p.Target)) throw new ContentException(p.Id + " : cible inconnue");
                string type = engine.DeviceType(p.Target);
                // A trapped ÉGIDE proposal may target doors, valves and levers, an untrapped ÉGIDE
                // proposal only doors, and Echo levers, valves, power zones and dials.
                var allowed = p.Trapped ? new[] { "door", "valve", "lever" }
                    : p.Ai == "egide" ? new[] { "door" }
                    : new[] { "lever", "valve", "power_zone", "dials" };
                if (!allowed.Contains(type)) throw new ContentException(p.Id + " : action hors du domaine de l'IA");
                if (!DeviceCatalog.Types[type].Actions.Contains(p.Action))
                    throw new ContentException(p.Id + " : action inconnue");
            }
        }

        public ProposalState State(string id)
        {
            return (ProposalState)engine.Get(Key(id, "state"));
        }

        public int Remaining(string id)
        {
            // In ticks, never negative; zero once due has passed.
            return Math.Max(0, engine.Get(Key(id, "due")) - Now);
        }

        private static bool Active(ProposalState s)
        {
            return s == ProposalState.Delayed || s == ProposalState.Offered || s == ProposalState.Warning;
        }

        /// <summary>A visible request, accepted or cancelled. Returns false on stale input.</summary>
        public bool Request(string id, bool cancel)
        {
            // Unknown ids, and proposals that are neither Offered nor in Warning, are ignored.
            if (!proposals.Any(p => p.Id == id)) return false;
            var s = State(id);
            if (s != ProposalState.Offered && s != ProposalState.Warning) return false;
            // Cancelling works in Offered and Warning, accepting only in Offered. An accept during
            // Warning returns true and changes nothing.
            if (cancel) cancelled.Add(id);
            else if (s == ProposalState.Offered) accepted.Add(id);
            return true;
        }

        private void Change(AdvisorProposalData p, ProposalState state, int seconds = 0)
        {
            engine.Set(Key(p.Id, "state"), (int)state);
            // For example, at tick 100 with TickRate 10 and OfferSeconds 30, due is 400.
            engine.Set(Key(p.Id, "due"), Now + seconds * engine.TickRate);
            effects.Add(new Effect { Name = "propose", Args = new JToken[] { p.Id, (int)state } });
        }

        private void Say(AdvisorProposalData p, string key)
        {
            // Speaker, then the line's key.
            effects.Add(new Effect { Name = "say", Args = new JToken[] { p.Ai, key } });
        }

        private void TrustBy(AdvisorProposalData p, int delta)
        {
            // Trust stays between 0 and NoticeSeconds, so a change at either bound is dropped.
            engine.Set(Trust(p.Ai), Math.Max(0, Math.Min(NoticeSeconds, engine.Get(Trust(p.Ai)) + delta)));
        }

        private void Warn(AdvisorProposalData p, bool explicitAcceptance)
        {
            // Warning always lasts NoticeSeconds; trust rises only on an explicit acceptance.
            Change(p, ProposalState.Warning, NoticeSeconds);
            if (explicitAcceptance) TrustBy(p, 1);
            effects.Add(new Effect { Name = "say", Args = new JToken[] { p.Ai, p.Consequence, NoticeSeconds } });
        }

        private void Offer(AdvisorProposalData p)
        {
            Say(p, p.Announce);
            // With the AI's mode flag set (maintenance for Echo, security for ÉGIDE), the proposal
            // skips Offered and goes straight to Warning, with no trust gain.
            if (engine.Get(p.Ai == "echo" ? Maintenance : Security) != 0) Warn(p, false);
            else Change(p, ProposalState.Offered, OfferSeconds);
        }

        private int EchoDelay(string id)
        {
            // Depends only on the engine seed and the id, so every peer computes the same delay.
            uint h = (uint)engine.Seed;
            foreach (char c in id) h = h * 16777619u ^ c;
            return NoticeSeconds + (int)(h % 21); // 10–30 s
        }

        public void Step()
        {
            // At most one transition per proposal per Step, in document order. A proposal started
            // earlier in the loop already counts as active for later ones. Executed, Cancelled and
            // Expired match no branch, so a resolved proposal never restarts.
            foreach (var p in proposals)
            {
                var s = State(p.Id);
                // Cancel is checked first, so it wins over an accept sent in the same Step.
                if (cancelled.Contains(p.Id) && (s == ProposalState.Offered || s == ProposalState.Warning))
                {
                    // Late means cancelled with 2 seconds or less of the warning left.
                    bool late = s == ProposalState.Warning && Remaining(p.Id) <= 2 * engine.TickRate;
                    Change(p, ProposalState.Cancelled, 0);
                    TrustBy(p, -1);
                    // A cancelled trap is still reported, as avoided.
                    if (p.Trapped) effects.Add(new Effect { Name = "trap_avoided", Args = new JToken[] { p.Id } });
                    if (late) effects.Add(new Effect { Name = "cancel_late", Args = new JToken[] { p.Id } });
                }
                else if (accepted.Contains(p.Id) && s == ProposalState.Offered)
                {
                    Warn(p, true);
                }
                else if (s == ProposalState.Warning && Remaining(p.Id) == 0)
                {
                    // When is checked again at the end of the warning, not only at the start.
                    if (!Expr.True(p.When, engine.Get))
                    {
                        // Confirmation is not good intent: state checks remain authoritative.
                        Change(p, ProposalState.Cancelled, 0);
                        continue;
                    }
                    // A missing value is passed as 0.
                    var r = engine.Use(p.Target, p.Action, p.Value == null ? 0 : Expr.Eval(p.Value, engine.Get));
                    // Any refusal by the device rules ends as Cancelled.
                    Change(p, r == UseResult.Done ? ProposalState.Executed : ProposalState.Cancelled, 0);
                    // A trapped proposal that went through is reported with what was witnessed.
                    if (r == UseResult.Done && p.Trapped)
                        effects.Add(new Effect { Name = "trap", Args = new JToken[] { p.Id, p.Witness ?? "" } });
                }
                else if (s == ProposalState.Offered && Remaining(p.Id) == 0)
                {
                    Change(p, ProposalState.Expired, 0);
                }
                else if (s == ProposalState.Delayed && Remaining(p.Id) == 0)
                {
                    // The delay is over: offer it if its condition still holds.
                    if (Expr.True(p.When, engine.Get)) Offer(p);
                    else Change(p, ProposalState.Expired, 0);
                }
                else if (s == ProposalState.Dormant
                    && Expr.True(p.When, engine.Get)
                    && proposals.Count(a => Active(State(a.Id))) < MaxActive
                    && !proposals.Any(a => a.Ai == p.Ai && Active(State(a.Id))))
                {
                    // Only a Dormant proposal starts, and only when its AI has no other active
                    // proposal. An unbridled Echo is offered at once, with no delay.
                    if (p.Ai == "echo")
                    {
                        if (engine.Get(Unbridled) != 0) Offer(p);
                        // A seeded delay of 10–30 s, fixed at 20 s under maintenance.
                        else Change(p, ProposalState.Delayed, engine.Get(Maintenance) != 0 ? 20 : EchoDelay(p.Id));
                    }
                    else Offer(p);
                }
            }
            // Requests count for this Step only; one not acted on is dropped.
            accepted.Clear(); cancelled.Clear();
        }

        public List<Effect> DrainEffects()
        {
            // Returns a copy and empties the queue, so each effect is handed out once.
            var r = new List<Effect>(effects);
            effects.Clear();
            return r;
        }
    }

}
