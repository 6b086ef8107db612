/*
 * Checks a loaded campaign against its rules and collects every problem as text in a
 * ValidationReport, without stopping at the first one. Validate builds a fresh instance, so each
 * call fills a new report. Run checks each floor's layout, reachability, room budget, condemnation
 * scenarios, breach and device positions. It then checks water, puzzles, videos, per-floor counts,
 * chase fronts and the item catalogue across the campaign. Last, it passes each floor's puzzle
 * logic to the other validators. Most reachability questions go through Reachability.Closure with
 * a ReachOptions built by Options, and ExitOpen decides from the returned rooms and flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

using Submersion.Model.Puzzles;
using Submersion.Model.Validation;

namespace Submersion.Model
{
    /// <summary>
    /// Vérifie le contenu des étages : géométrie, progression, budget de salles, condamnation prévue,
    /// percée, dispositifs placés, eau, énigmes, vidéos et compteurs par étage.
    /// </summary>
    public sealed class ContentValidator
    {
        /// <summary>
        /// Wall thickness in metres. A link or porthole on a shared wall sits Wall/2 = 0.2 m from
        /// each room's edge, so adjoining rooms are 0.4 m apart.
        /// </summary>
        const double Wall = 0.4;
        /// <summary>
        /// Full opening width. Checks use half of it (1.5 m) on each side of the link's centre.
        /// </summary>
        const double Opening = 3.0;  // baie du sas ou du couloir, en mètres
        /// <summary>
        /// Full duct width. Duct links use half of it (0.9 m) on each side of the centre instead of
        /// 1.5 m.
        /// </summary>
        const double Duct = 1.8;     // gaine technique : 1,80 m
        readonly Campaign campaign;
        readonly CampaignRules rules;
        /// <summary>
        /// Single report shared by every check of this run. Errors go to Errors, while playtest
        /// notes and summaries go to Info.
        /// </summary>
        readonly ValidationReport report = new ValidationReport();

        /// <summary>
        /// Device types that should have a position on a drawn floor. Any type missing from this
        /// set is never reported for lacking one.
        /// </summary>
        static readonly HashSet<string> PhysicalDevices = new HashSet<string> {
            "document", "lever", "container", "dials", "leak", "keypad", "word_keypad", "receptacle",
            "advisor_station", "manual_override", "breach_console", "access_console", "button"
        };

        /// <summary>
        /// Private, so a validator only exists inside Validate and is used for one Run. The rules
        /// are read once from the campaign data.
        /// </summary>
        ContentValidator(Campaign campaign)
        {
            this.campaign = campaign;
            rules = campaign.Data.Rules;
        }

        public static ValidationReport Validate(Campaign campaign) => new ContentValidator(campaign).Run();

        /// <summary>
        /// Prefixes the message with its scope in brackets, e.g. "[F2] arrivée inconnue" for floor
        /// F2.
        /// </summary>
        void Err(string where, string message) => report.Errors.Add("[" + where + "] " + message);

        ValidationReport Run()
        {
            // A null id is looked up as "". True only for catalogue items whose Role is "utile".
            // It is passed as a method group to Any on container contents.
            bool Useful(string id) => campaign.Items.TryGetValue(id ?? "", out var it) && it.Role == "utile";

            // Floor-level checks run first, in this order, for every floor. Each check adds to the
            // same report.
            foreach (var floor in campaign.Floors)
            {
                CheckGeometry(floor);
                CheckProgress(floor);
                CheckBudget(floor);
                CheckCondemnation(floor);
                CheckBreach(floor);
                CheckDevicePositions(floor);
            }
            // CheckWater both reports errors and returns the campaign-wide number of water-tagged
            // rooms, which is stored for the summary.
            report.WaterRooms = CheckWater();
            report.PlacedPuzzles = CheckPuzzles();
            CheckVideos();
            CheckFloorCounts();
            foreach (var floor in campaign.Floors)
            {
                // && binds tighter than ||. An error is raised when a chase exists with a Kind not
                // in ChaseData.Kinds, or when its Speed is zero or negative. A floor without a
                // chase takes speed 1 and passes.
                if (floor.Chase != null && Array.IndexOf(ChaseData.Kinds, floor.Chase.Kind) < 0 || (floor.Chase?.Speed ?? 1) <= 0)
                    Err(floor.Id, $"front de poursuite invalide : {floor.Chase?.Kind}, {floor.Chase?.Speed} m/s");
            }
            // Catalogue-wide item problems are reported under the "objets" scope.
            foreach (var f in ItemCatalogRules.Check(campaign.Items)) Err("objets", f);

            // Logique par étage : canaux, objets, dispositifs, solution.
            foreach (var (floorId, logic) in campaign.Puzzles)
            {
                // Puzzle logic is keyed by floor id. A key with no matching floor is reported and
                // its logic is skipped entirely.
                var floor = campaign.Floor(floorId);
                if (floor == null) { Err("énigmes", "logique pour un étage inconnu : " + floorId); continue; }
                // These validators return messages that are added as they are, with no scope
                // prefix. Only the doorway check below is wrapped with the floor id.
                report.Errors.AddRange(PuzzleValidator.Validate(logic, floor));
                report.Errors.AddRange(HazardRules.Check(floor, logic));
                report.Errors.AddRange(HazardRules.SafeRefuges(floor, logic));
                report.Errors.AddRange(ClimbRules.Check(floor));
                report.Errors.AddRange(ClimbRules.LadderClear(floor, logic));
                foreach (var d in ClimbRules.DoorwaysClear(floor, logic)) Err(floorId, d);
                // With an empty item catalogue, every item, container and receptacle check in this
                // block is skipped.
                if (campaign.Items.Count > 0)
                {
                    foreach (var p in logic.Items)
                    {
                        if (!campaign.Items.ContainsKey(p.Item ?? "")) Err(floorId, "objet inconnu du catalogue : " + p.Item);
                        if (!floor.HasRoom(p.Room ?? "")) Err(floorId, "objet " + p.Item + " dans une salle inconnue : " + p.Room);
                        var rect = floor.Room(p.Room ?? "")?.Rect;
                        // A room rect is read as [minX, minZ, maxX, maxZ] with inclusive bounds,
                        // so an item exactly on an edge passes. The check is skipped when the room
                        // has no rect or the item has no At.
                        if (rect != null && p.At != null && (p.At[0] < rect[0] || p.At[0] > rect[2] || p.At[1] < rect[1] || p.At[1] > rect[3]))
                            Err(floorId, "objet " + p.Item + " posé hors de sa salle (" + p.Room + ")");
                    }
                    // A useful item in a room that may be condemned only adds an Info note for
                    // playtesting, not an error.
                    foreach (var p in logic.Items)
                        if (Useful(p.Item) && floor.HasTag(p.Room ?? "", "candidate"))
                            report.Info.Add(floorId + " : à surveiller au playtest — objet utile " + p.Item + " dans une salle condamnable (" + p.Room + ")");
                    // Same note for containers: any useful item in their "contents" list, when the
                    // container stands in a candidate room.
                    foreach (var d in logic.Devices.Where(d => d.Type == "container"))
                        if (d.List("contents").Any(Useful) && floor.HasTag(d.Room ?? "", "candidate"))
                            report.Info.Add(floorId + " : à surveiller au playtest — meuble " + d.Id + " à contenu utile dans une salle condamnable (" + d.Room + ")");
                    foreach (var d in logic.Devices)
                    {
                        foreach (var c in d.List("contents")) if (!campaign.Items.ContainsKey(c)) Err(floorId, d.Id + " contient un objet inconnu : " + c);
                        // Only receptacles name an expected item, read from their "item" text.
                        // Other device types skip the catalogue check below.
                        var expected = d.Type == "receptacle" ? d.Text("item") : null;
                        if (expected != null && !campaign.Items.ContainsKey(expected)) Err(floorId, d.Id + " attend un objet inconnu : " + expected);
                    }
                }
                // Solutions are optional. FloorSolver runs only for floors that have one, with the
                // same floor looked up again by id.
                if (campaign.Solutions.TryGetValue(floorId, out var solution))
                    report.Errors.AddRange(FloorSolver.Validate(solution, logic, floorId, campaign.Floor(floorId)));
            }
            return report;
        }

        /// <summary>Signale les dispositifs physiques sans position sur un étage dessiné.</summary>
        void CheckDevicePositions(FloorData floor)
        {
            // Floors with no room rect at all are treated as undrawn and have no positions to
            // check.
            if (!floor.Rooms.Any(r => r.Rect != null)) return;
            if (!campaign.Puzzles.TryGetValue(floor.Id, out var logic)) return;
            // A device with a null Type is looked up as "" and so is never reported. Missing
            // positions are Info, not errors.
            foreach (var d in logic.Devices)
                if (PhysicalDevices.Contains(d.Type ?? "") && d.At == null)
                    report.Info.Add(floor.Id + " : dispositif " + d.Id + " (" + d.Type + ") sans position");
        }

        // Catégories de salles, par étiquette.
        static HashSet<string> Tagged(FloorData f, string tag)
            => new HashSet<string>(f.Rooms.Where(r => r.HasTag(tag)).Select(r => r.Id));
        /// <summary>
        /// Sets of room ids carrying the tag. They are rebuilt on every call, so callers may change
        /// them without affecting later calls.
        /// </summary>
        static HashSet<string> Candidates(FloorData f) => Tagged(f, "candidate");
        static HashSet<string> Refuges(FloorData f) => Tagged(f, "refuge");

        /// <summary>
        /// The opening floor is exempt from the room budget and from the water rules.
        /// </summary>
        bool IsOpening(FloorData f) => f.Id == rules.OpeningFloor;

        // Options du calcul d'accessibilité : types d'actions retenus et pièces retirées.
        ReachOptions Options(string[] kinds = null, IEnumerable<string> removed = null) => new ReachOptions
        {
            Kinds = kinds ?? ReachOptions.AllKinds,
            Removed = new HashSet<string>(removed ?? Enumerable.Empty<string>()),
            FireRequiresFlag = rules.FireRequiresFlag ?? "extincteur"
        };

        /// <summary>
        /// Invariant culture with at most two decimals: 1.5 gives "1.5", 2.0 gives "2", 1.234 gives
        /// "1.23".
        /// </summary>
        static string Fmt(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// Checks room sizes, overlaps, link placement on shared walls and porthole placement.
        /// Every floor that has at least one rect must be fully drawn.
        /// </summary>
        void CheckGeometry(FloorData f)
        {
            // Compatibilité : les étages sans coordonnées ne sont pas vérifiés.
            if (!f.Rooms.Any(r => r.Rect != null)) return;
            foreach (var r in f.Rooms)
            {
                // A room without a rect is reported and skipped, so it takes part in none of the
                // overlap or link checks below.
                if (r.Rect == null) { Err(f.Id, "pièce " + r.Id + " sans coordonnées sur un étage dessiné"); continue; }
                // When Width is given, SizeX must match it within 1 cm, and SizeZ must match
                // Depth. A missing Depth counts as 0, so Width without Depth fails for any real
                // room.
                if (r.Width.HasValue && (Math.Abs(r.SizeX - r.Width.Value) > 0.01 || Math.Abs(r.SizeZ - (r.Depth ?? 0)) > 0.01))
                    Err(f.Id, "dimensions de " + r.Id + " incohérentes");
                // Each side must be at least 2.9 m. The message also names inverted rectangles as
                // a cause.
                if (r.SizeX < 2.9 || r.SizeZ < 2.9)
                    Err(f.Id, "pièce " + r.Id + " trop petite ou rectangle inversé");
            }
            var rooms = f.Rooms.Where(r => r.Rect != null).ToList();
            // Compares each unordered pair once, so the cost is quadratic in the number of drawn
            // rooms.
            for (int i = 0; i < rooms.Count; i++)
                for (int j = i + 1; j < rooms.Count; j++)
                {
                    var a = rooms[i].Rect; var b = rooms[j].Rect;
                    // Each rect is grown by 0.19 m on every side. Two rooms must therefore be at
                    // least 0.38 m apart on one axis. For example, a=[0,0,5,5] and b=[5.4,0,10,5]
                    // give 5.21 < 5.19, which is false, so they pass.
                    bool overlap = a[0] - 0.19 < b[2] + 0.19 && b[0] - 0.19 < a[2] + 0.19
                        && a[1] - 0.19 < b[3] + 0.19 && b[1] - 0.19 < a[3] + 0.19;
                    if (overlap) Err(f.Id, "chevauchement ou mur trop fin entre " + rooms[i].Id + " et " + rooms[j].Id);
                }

            foreach (var l in f.Links)
            {
                // X is required. A missing Z is read as 0.
                if (l.X == null) { Err(f.Id, "liaison " + l.A + "-" + l.B + " sans coordonnées"); continue; }
                var a = f.Room(l.A)?.Rect; var b = f.Room(l.B)?.Rect;
                // Links to unknown rooms are skipped here. CheckProgress reports the unknown name.
                if (a == null || b == null) continue;
                double coord = l.X.Value, crossing = l.Z ?? 0;
                // La baie tient dans les deux pièces ; la gaine est plus étroite.
                double half = (l.Type == "duct" ? Duct : Opening) / 2.0;
                // On axis "x" the shared wall runs along x: Z is the wall line and X is the centre
                // along it. Otherwise X is the wall line and Z the centre.
                if (l.Axis == "x")
                {
                    // The room with the smaller minZ is the near side. Its maxZ must be Z−0.2 and
                    // the other's minZ must be Z+0.2. Example: a=[0,0,6,5], b=[0,5.4,6,10], Z=5.2
                    // passes.
                    var left = a[1] < b[1] ? a : b; var right = a[1] < b[1] ? b : a;
                    if (Math.Abs(left[3] - (crossing - Wall / 2)) > 0.01 || Math.Abs(right[1] - (crossing + Wall / 2)) > 0.01)
                        Err(f.Id, "liaison " + l.A + "-" + l.B + " pas sur le mur commun");
                    // The opening X±half must lie within both rooms along x. With X=3 and a door,
                    // 1.5..4.5 fits 0..6. A room that fails is reported once, so both rooms
                    // failing gives two messages.
                    foreach (var rr in new[] { a, b })
                        if (!(rr[0] <= coord - half && coord + half <= rr[2])) Err(f.Id, "ouverture " + l.A + "-" + l.B + " dépasse la pièce");
                }
                else
                {
                    // Same rule on the other axis: the near room's maxX must be X−0.2 and the far
                    // room's minX must be X+0.2.
                    var left = a[0] < b[0] ? a : b; var right = a[0] < b[0] ? b : a;
                    if (Math.Abs(left[2] - (coord - Wall / 2)) > 0.01 || Math.Abs(right[0] - (coord + Wall / 2)) > 0.01)
                        Err(f.Id, "liaison " + l.A + "-" + l.B + " pas sur le mur commun");
                    foreach (var rr in new[] { a, b })
                        if (!(rr[1] <= crossing - half && crossing + half <= rr[3])) Err(f.Id, "ouverture " + l.A + "-" + l.B + " dépasse la pièce");
                }
            }

            // Hublots : sur le mur commun, avec 1,2 m de part et d'autre du centre dans chaque pièce.
            foreach (var w in f.Windows)
            {
                // Portholes to unknown rooms are skipped silently here. CheckProgress reports
                // them.
                var a = f.Room(w.A)?.Rect; var b = f.Room(w.B)?.Rect;
                if (a == null || b == null) continue;
                if (w.X == null || w.Z == null) { Err(f.Id, "hublot " + w.A + "-" + w.B + " sans coordonnées"); continue; }
                // The porthole needs 1.2 m on each side of its centre, so the shared wall section
                // must be at least 2.4 m long in both rooms.
                double at = w.X.Value, height = w.Z.Value, width = 1.2;
                // Same wall-line test as for links, using X and Z in the same roles, plus the
                // centre ±1.2 m inside both rooms.
                bool ok = w.Axis == "x"
                    ? Math.Abs((a[1] < b[1] ? a : b)[3] - (height - Wall / 2)) < 0.01
                      && Math.Abs((a[1] < b[1] ? b : a)[1] - (height + Wall / 2)) < 0.01
                      && a[0] <= at - width && at + width <= a[2] && b[0] <= at - width && at + width <= b[2]
                    : Math.Abs((a[0] < b[0] ? a : b)[2] - (at - Wall / 2)) < 0.01
                      && Math.Abs((a[0] < b[0] ? b : a)[0] - (at + Wall / 2)) < 0.01
                      && a[1] <= height - width && height + width <= a[3] && b[1] <= height - width && height + width <= b[3];
                if (!ok) Err(f.Id, "hublot " + w.A + "-" + w.B + " pas sur un mur commun assez long");
            }
        }

        /// <summary>
        /// Checks that names resolve, that every non-sealed room is reachable, that the floor has a
        /// loop, and that the single ascent depends on mandatory steps only.
        /// </summary>
        void CheckProgress(FloorData f)
        {
            void Unknown(string where, string name)
            {
                if (!f.HasRoom(name)) Err(f.Id, $"{where} inconnue {name}");
            }
            foreach (var l in f.Links) { Unknown("liaison vers une pièce", l.A); Unknown("liaison vers une pièce", l.B); }
            foreach (var a in f.Actions) Unknown("action dans une pièce", a.Room);
            // Every reachability check needs a known start, so an unknown arrival ends this check.
            if (!f.HasRoom(f.Arrival)) { Err(f.Id, "arrivée inconnue"); return; }

            // Full closure: every action kind, no room removed, starting with the floor's initial
            // flags.
            var reachable = Reachability.Closure(f, f.Arrival, f.InitialFlags, Options(null, null)).Rooms;
            foreach (var r in f.Rooms)
            {
                // A sealed room must be unreachable, visible through at least one porthole, and
                // hold no action. Every other room must be reachable.
                if (r.HasTag("sealed"))
                {
                    if (reachable.Contains(r.Id)) Err(f.Id, "pièce scellée atteignable : " + r.Id);
                    if (!f.Windows.Any(w => w.A == r.Id || w.B == r.Id)) Err(f.Id, "pièce scellée sans hublot : " + r.Id);
                    if (f.Actions.Any(a => a.Room == r.Id)) Err(f.Id, "action dans la pièce scellée " + r.Id);
                }
                else if (!reachable.Contains(r.Id))
                    Err(f.Id, "pièce inatteignable : " + r.Id);
            }
            foreach (var w in f.Windows) { Unknown("hublot vers une pièce", w.A); Unknown("hublot vers une pièce", w.B); }

            // Distinct link keys minus rooms plus one is the number of independent loops. With 6
            // rooms, 6 links give 1 and pass, while 5 links give 0 and fail. Final floors are
            // exempt.
            if (new HashSet<string>(f.Links.Select(l => Reachability.LinkKey(l.A, l.B))).Count - f.Rooms.Count + 1 < 1
                && !f.Final) Err(f.Id, "aucune boucle");

            // Everything below is about the ascent, which a final floor does not have.
            if (f.Final) return;  // dernier étage : pas de montée

            // Montée : exactement une, par un passage connu.
            if (f.Exits.Count != 1)
                Err(f.Id, $"{f.Exits.Count} montées en version 1.0 (une attendue)");
            // Each exit's passage must be one Passages knows. The exit count itself is reported
            // above.
            foreach (var e in f.Exits.Where(e => !Passages.Known(e.Passage)))
                Err(f.Id, "montée : passage inconnu « " + e.Passage + " »");

            // Montée possible avec les seules étapes obligatoires.
            var keyOnly = Reachability.Closure(f, f.Arrival, f.InitialFlags, Options(ReachOptions.KeyOnly, null));
            // Only "key" actions count here. If they alone cannot open the ascent, progression
            // depends on optional content.
            if (!Reachability.ExitOpen(f, keyOnly.Rooms, keyOnly.Flags)) Err(f.Id, "montée impossible avec les seules étapes obligatoires");

            // Sans aucune action, la montée reste close.
            var bare = Options();
            // An empty action list leaves only the initial flags and the room graph. If the ascent
            // then opens, no puzzle gates the floor.
            bare.Actions = new List<ActionData>();
            var withoutActions = Reachability.Closure(f, f.Arrival, f.InitialFlags, bare);
            if (Reachability.ExitOpen(f, withoutActions.Rooms, withoutActions.Flags)) Err(f.Id, "montée ouverte sans aucune énigme");

            // The flags any exit requires.
            var exitNeeds = new HashSet<string>(f.Exits.SelectMany(e => e.Requires));
            // A non-key action that gives a required flag is an error unless the key-only route
            // already yields every flag it gives. For example, an optional action giving "porte_b"
            // fails when keyOnly.Flags lacks "porte_b".
            foreach (var a in f.Actions)
                if (a.Kind != "key" && a.Gives.Any(exitNeeds.Contains) && !a.Gives.All(keyOnly.Flags.Contains))
                    Err(f.Id, "action facultative nécessaire à la montée (" + a.Room + " : " + string.Join(", ", a.Gives) + ")");
        }

        /// <summary>
        /// Room and link budget per regular floor. Final and opening floors are skipped.
        /// </summary>
        void CheckBudget(FloorData f)
        {
            if (f.Final || IsOpening(f)) return;
            var b = rules.FloorBudget;
            // Ascent-foot and sealed rooms do not count toward the working-room range.
            var working = f.Rooms.Where(r => !r.HasTag("ascent") && !r.HasTag("sealed")).Count();
            if (working < b.MinRooms || working > b.MaxRooms)
                Err(f.Id, $"{working} salles hors pieds de montée ({b.MinRooms} à {b.MaxRooms})");
            int refuges = Refuges(f).Count;
            // The refuge count must equal the budget exactly, not just stay within a range.
            if (refuges != b.Refuges) Err(f.Id, $"{refuges} refuges ({b.Refuges} attendus)");
            if (f.Links.Count > b.MaxLinks) Err(f.Id, $"{f.Links.Count} liaisons ({b.MaxLinks} au plus)");
            // Each budgeted floor needs at least one room that may be condemned.
            if (Candidates(f).Count == 0) Err(f.Id, "aucune salle candidate (abandonnable) prévue");
        }

        /// <summary>Pièce du dossier en accès simple : de type lore, ou rare listée dans les règles.</summary>
        bool SimpleAccess(VideoData v) => v.Dossier && (v.Type == "lore" || rules.SimpleAccessRares.Contains(v.Id));

        /// <summary>
        /// Lieux à garder joignables après condamnation : les refuges, les pieds de montée, les postes de
        /// percée, les salles des énigmes obligatoires, les vidéos d'indice et les pièces du dossier en
        /// accès simple.
        /// </summary>
        HashSet<string> MustReach(FloorData f)
        {
            // Rooms that must stay reachable after condemnation, collected in a set so duplicates
            // merge. Breach posts count only when a breach is described.
            var result = new HashSet<string>(Refuges(f));
            result.UnionWith(f.Exits.Select(e => e.Room));
            if (f.Breach != null) result.UnionWith(f.Breach.Posts.Select(p => p.Room));
            // Only mandatory puzzles on this floor. Clue videos and simple-access dossier videos
            // on this floor are added next.
            result.UnionWith(campaign.Data.Puzzles.Where(p => p.Floor == f.Id && p.Mandatory).Select(p => p.Room));
            result.UnionWith(campaign.Data.Videos
                .Where(v => v.Floor == f.Id && (v.Type == "clue" || SimpleAccess(v))).Select(v => v.Room));
            return result;
        }

        /// <summary>
        /// Yields every choice of one option per event, the cartesian product. Two events with
        /// options [p,q] and [r,s] give 4 arrays. No events give one empty array. An event with no
        /// options gives none, and then no scenario is checked.
        /// </summary>
        static IEnumerable<JToken[]> Combinations(IReadOnlyList<ClockEventData> events, int index = 0)
        {
            // Each combination gets its own array, created at the deepest level and filled as the
            // recursion returns.
            if (index == events.Count) { yield return new JToken[events.Count]; yield break; }
            foreach (var option in events[index].Options)
                foreach (var tail in Combinations(events, index + 1))
                {
                    // Slot index is filled after the deeper slots, so each yielded array is
                    // complete once it reaches depth 0.
                    tail[index] = option;
                    yield return tail;
                }
        }
        /// <summary>
        /// An array option such as ["A1","A2"] becomes "A1-A2". A plain option is used as its
        /// string.
        /// </summary>
        static string OptionLabel(JToken option)
            => option.Type == JTokenType.Array ? string.Join("-", option.Select(t => (string)t)) : (string)option;

        /// <summary>
        /// Toutes les salles candidates condamnées, pour chaque combinaison d'événements (incendie,
        /// contamination ou liaison coupée), la montée, les lieux protégés et les conditions de percée
        /// restent atteignables, et aucune pièce atteinte n'est enfermée.
        /// </summary>
        void CheckCondemnation(FloorData f)
        {
            // Final floors are skipped, as are floors with an unknown arrival, which CheckProgress
            // already reports.
            if (f.Final || !f.HasRoom(f.Arrival)) return;
            var cand = Candidates(f);
            var refuges = Refuges(f);
            // A room cannot be both refuge and candidate, the arrival cannot be a candidate, and
            // no key action may sit in a candidate room.
            foreach (var x in cand.Intersect(refuges)) Err(f.Id, x + " est à la fois refuge et candidate");
            if (cand.Contains(f.Arrival)) Err(f.Id, "l'arrivée est candidate à la condamnation");
            foreach (var a in f.Actions)
                if (cand.Contains(a.Room) && a.Kind == "key")
                    Err(f.Id, "clé obligatoire dans une salle candidate : " + a.Room + " -> " + string.Join(", ", a.Gives));
            var mustReach = MustReach(f);

            // Pièces atteintes par les seules étapes obligatoires, candidates retirées.
            var reached = Reachability.Closure(f, f.Arrival, f.InitialFlags, Options(ReachOptions.KeyOnly, cand)).Rooms;

            // Rooms tagged "source" are dead in every scenario, on top of whatever the events
            // choose.
            var contaminable = Tagged(f, "source");
            // Sorted candidate list used as the label of the worst case, where every candidate is
            // condemned at once.
            var worst = cand.Count > 0 ? string.Join(", ", cand.OrderBy(s => s, StringComparer.Ordinal)) : "aucune candidate";
            // Each scenario starts from key-only options with every candidate removed, then
            // applies one option per event.
            foreach (var combo in Combinations(f.Events))
            {
                var options = Options(ReachOptions.KeyOnly, cand);
                options.Dead.UnionWith(contaminable);
                var labels = new List<string>();
                for (int i = 0; i < f.Events.Count; i++)
                {
                    var ev = f.Events[i]; var chosen = combo[i];
                    labels.Add(ev.Label + "=" + OptionLabel(chosen));
                    // Fire options go to Fire and contamination options to Dead. Any other event
                    // kind is treated as a cut link.
                    if (ev.Kind == "fire") options.Fire.Add((string)chosen);
                    else if (ev.Kind == "contamination") options.Dead.Add((string)chosen);
                    else
                    {
                        // A cut-link option must be a two-element array of room ids. An unknown
                        // link is reported once per scenario that chooses it, and its key is still
                        // cut.
                        string a = (string)chosen[0], b = (string)chosen[1];
                        if (!f.Links.Any(l => l.Joins(a, b))) Err(f.Id, ev.Label + " : liaison inconnue " + a + "-" + b);
                        options.CutLinks.Add(Reachability.LinkKey(a, b));
                    }
                }
                // Example label: "pire cas (C3, C5) ; incendie=B2 + coupure=A1-A2".
                string scenario = "pire cas (" + worst + ") ; " + (labels.Count > 0 ? string.Join(" + ", labels) : "sans événement");

                // In each scenario, starting from the arrival, the ascent must open, every
                // must-reach room must be reached, and every breach post flag must be obtained.
                var result = Reachability.Closure(f, f.Arrival, f.InitialFlags, options);
                if (!Reachability.ExitOpen(f, result.Rooms, result.Flags)) Err(f.Id, scenario + " : montée perdue");
                // Missing rooms are sorted so the report order is stable.
                foreach (var m in mustReach.Where(m => !result.Rooms.Contains(m)).OrderBy(s => s, StringComparer.Ordinal))
                    Err(f.Id, scenario + " : " + m + " inatteignable");
                if (f.Breach != null)
                    foreach (var post in f.Breach.Posts)
                        if (!result.Flags.Contains(post.Flag)) Err(f.Id, scenario + " : condition de percée perdue (" + post.Condition + ")");

                // Enfermement : depuis chaque pièce atteinte, avec les drapeaux acquis, la montée reste ouverte.
                var startFlags = new HashSet<string>(result.Flags);
                // Lock-in test: the scenario's flags plus the initial ones are given to every
                // start room.
                startFlags.UnionWith(f.InitialFlags);
                // The start rooms are those reached key-only with candidates removed, computed
                // once before any event applies.
                foreach (var start in reached.OrderBy(s => s, StringComparer.Ordinal))
                {
                    // A start room from which the ascent cannot open is reported as enclosed for
                    // this scenario.
                    var escape = Reachability.Closure(f, start, startFlags, options);
                    if (!Reachability.ExitOpen(f, escape.Rooms, escape.Flags)) Err(f.Id, scenario + " : " + start + " enfermée");
                }
            }

            // Protégées : pièces dont la perte, en plus des candidates, ferme la montée depuis une pièce atteinte.
            var achievable = Reachability.Closure(f, f.Arrival, f.InitialFlags, Options(ReachOptions.KeyOnly, cand)).Flags;
            // Flags obtained key-only with candidates removed, plus the initial flags, are the
            // start flags for the protected-room search.
            achievable.UnionWith(f.InitialFlags);
            var exitRooms = new HashSet<string>(f.Exits.Select(e => e.Room));
            var protectedRooms = new List<string>();
            // Each room that is not a candidate, not a refuge and not the arrival is tried in
            // sorted order.
            foreach (var room in f.Rooms.Select(r => r.Id).Where(x => !cand.Contains(x) && !refuges.Contains(x) && x != f.Arrival)
                                         .OrderBy(s => s, StringComparer.Ordinal))
            {
                // The tried room is removed together with every candidate.
                var gone = new HashSet<string>(cand) { room };
                foreach (var start in reached.Where(s => !gone.Contains(s)))
                {
                    var reach = Reachability.Closure(f, start, achievable, Options(ReachOptions.KeyOnly, gone));
                    // The room counts as protected when, from some remaining start, the ascent can
                    // no longer open. Exit rooms are never listed. The search stops at the first
                    // failing start.
                    if (!Reachability.ExitOpen(f, reach.Rooms, reach.Flags) && !exitRooms.Contains(room)) { protectedRooms.Add(room); break; }
                }
            }
            // Summary for the floor as Info, not as errors: candidates, protected rooms and ascent
            // feet.
            report.Info.Add($"{f.Id} : candidates [{string.Join(", ", cand.OrderBy(s => s, StringComparer.Ordinal))}]" +
                            $" ; protégées (seul chemin) [{string.Join(", ", protectedRooms)}]" +
                            $" ; pieds de montée [{string.Join(", ", exitRooms.OrderBy(s => s, StringComparer.Ordinal))}]");
        }

        /// <summary>
        /// Percée : conditions réparties, console au refuge 2 voisin du pied de la montée, postes hors
        /// refuge, salle candidate ou contaminable, chacun produit sur place et nécessaire à la montée.
        /// </summary>
        void CheckBreach(FloorData f)
        {
            // Every non-final floor, the opening floor included, must describe a breach.
            if (f.Final) return;
            var b = f.Breach;
            if (b == null) { Err(f.Id, "percée non décrite"); return; }
            var cand = Candidates(f);
            var refuges = Refuges(f);
            // Contaminable rooms are the options of contamination events plus rooms tagged
            // "source".
            var contaminable = new HashSet<string>(f.Events.Where(e => e.Kind == "contamination")
                                                         .SelectMany(e => e.Options).Select(o => (string)o));
            contaminable.UnionWith(Tagged(f, "source"));  // les sources sont contaminables
            // Only the first exit is used as the ascent foot. It is null when there is no exit.
            string exitRoom = f.Exits.Count > 0 ? f.Exits[0].Room : null;

            // Siege breaches need exactly 3 conditions spread over 2 or 3 distinct rooms. Their
            // console must be a refuge next to the ascent foot.
            if (b.Siege)
            {
                if (b.Posts.Count != 3) Err(f.Id, $"percée à {b.Posts.Count} conditions (3 attendues)");
                int rooms = b.Posts.Select(x => x.Room).Distinct().Count();
                if (rooms < 2 || rooms > 3) Err(f.Id, $"conditions de percée réparties dans {rooms} salle(s) (2 ou 3 attendues)");
                // A null console is looked up as "" and so fails the refuge test.
                if (!refuges.Contains(b.Console ?? "")) Err(f.Id, "console de la percée hors du refuge 2 (" + b.Console + ")");
                else if (!f.AreNeighbours(b.Console, exitRoom)) Err(f.Id, "refuge 2 (" + b.Console + ") pas voisin du pied de la montée (" + exitRoom + ")");
            }

            foreach (var post in b.Posts)
            {
                // A post in an unknown room is reported and none of its other checks run.
                if (!f.HasRoom(post.Room)) { Err(f.Id, "poste de percée dans une pièce inconnue (" + post.Condition + ")"); continue; }
                if (refuges.Contains(post.Room)) Err(f.Id, "poste de percée dans un refuge : " + post.Condition + " (" + post.Room + ")");
                if (cand.Contains(post.Room)) Err(f.Id, "poste de percée dans une salle candidate : " + post.Condition + " (" + post.Room + ")");
                if (contaminable.Contains(post.Room)) Err(f.Id, "poste de percée dans une salle contaminable : " + post.Condition + " (" + post.Room + ")");
                // The flag must come from a key action in the post's own room.
                if (!f.Actions.Any(a => a.Room == post.Room && a.Gives.Contains(post.Flag) && a.Kind == "key"))
                    Err(f.Id, "condition « " + post.Condition + " » non produite dans sa salle (" + post.Room + ")");
                // Sans ce flag, la montée doit rester close (sinon la condition est cosmétique).
                var opts = Options();
                // Every action that gives this flag is removed, wherever it is. The closure then
                // uses all remaining kinds.
                opts.Actions = f.Actions.Where(a => !a.Gives.Contains(post.Flag)).ToList();
                var without = Reachability.Closure(f, f.Arrival, f.InitialFlags, opts);
                // If the ascent still opens without the flag, the condition is reported as
                // useless.
                if (Reachability.ExitOpen(f, without.Rooms, without.Flags)) Err(f.Id, "condition « " + post.Condition + " » inutile à la montée");
            }
        }

        /// <summary>Eau de départ : au plus une salle d'eau par étage, ni refuge ni candidate, pas d'eau ailleurs.</summary>
        int CheckWater()
        {
            // Counts water-tagged rooms across all floors except the opening floor. The total is
            // checked against the campaign maximum and returned.
            int total = 0;
            foreach (var f in campaign.Floors)
            {
                if (IsOpening(f)) continue;
                var water = f.Rooms.Where(r => r.HasTag("water")).ToList();
                total += water.Count;
                if (water.Count > 1) Err(f.Id, $"{water.Count} salles d'eau (1 au plus)");
                foreach (var r in f.Rooms)
                {
                    // Starting water is allowed only in a water-tagged room. A refuge holding
                    // water without the tag gets this error and the refuge error below.
                    if (r.Water > 0 && !r.HasTag("water")) Err(f.Id, $"eau de départ hors salle d'eau : {r.Id} ({r.Water} u)");
                    if (r.HasTag("water") && (r.HasTag("refuge") || r.HasTag("candidate"))) Err(f.Id, "salle d'eau " + r.Id + " refuge ou candidate");
                    if (r.HasTag("refuge") && r.Water > 0) Err(f.Id, "refuge " + r.Id + " avec de l'eau");
                }
            }
            if (total > rules.MaxWaterRooms) Err("campagne", $"{total} salles d'eau ({rules.MaxWaterRooms} au plus)");
            return total;
        }

        /// <summary>
        /// Union of contamination event options and rooms tagged "source". It is rebuilt on every
        /// call.
        /// </summary>
        HashSet<string> Contaminable(FloorData f)
        {
            var contaminable = new HashSet<string>(f.Events.Where(e => e.Kind == "contamination")
                                                        .SelectMany(e => e.Options).Select(o => (string)o));
            contaminable.UnionWith(Tagged(f, "source"));  // les sources sont contaminables
            return contaminable;
        }

        /// <summary>
        /// Énigmes : chacune placée une fois dans une pièce connue et jamais retirée ; une obligatoire
        /// jamais en salle candidate ou contaminable ; toutes les actives placées.
        /// </summary>
        int CheckPuzzles()
        {
            // Puzzle ids seen so far. A repeated id is reported and adds nothing more to the set.
            var seen = new HashSet<string>();
            foreach (var p in campaign.Data.Puzzles)
            {
                if (!seen.Add(p.Id)) Err("énigmes", p.Id + " placée deux fois");
                if (rules.RetiredPuzzles.Contains(p.Id)) Err("énigmes", p.Id + " est retirée");
                var f = campaign.Floor(p.Floor);
                // A puzzle on an unknown floor or room is reported, and its section and mandatory
                // checks are skipped.
                if (f == null || !f.HasRoom(p.Room)) { Err("énigmes", p.Id + " : pièce inconnue " + p.Floor + "/" + p.Room); continue; }
                if (!rules.PuzzleSections.Contains(p.Section)) Err("énigmes", p.Id + " : section " + p.Section + " inconnue");
                // A mandatory puzzle may sit neither in a candidate room nor in a contaminable
                // one.
                if (p.Mandatory)
                {
                    if (f.HasTag(p.Room, "candidate")) Err(f.Id, p.Id + " obligatoire dans une salle candidate (" + p.Room + ")");
                    if (Contaminable(f).Contains(p.Room)) Err(f.Id, p.Id + " obligatoire dans une salle contaminable (" + p.Room + ")");
                }
            }
            var expected = new HashSet<string>();
            // The inclusive number range becomes two-digit ids. A range of 1..3 gives E01, E02,
            // E03, and retired ids are then removed.
            for (int i = rules.PuzzleNumbers[0]; i <= rules.PuzzleNumbers[1]; i++) expected.Add("E" + i.ToString("00"));
            expected.ExceptWith(rules.RetiredPuzzles);
            var missing = expected.Where(e => !seen.Contains(e)).OrderBy(s => s, StringComparer.Ordinal).ToList();
            if (missing.Count > 0) Err("énigmes", "sans salle : " + string.Join(", ", missing));
            // Only placed ids inside the expected set count as active. Ids outside the range are
            // still included in the returned total.
            int active = seen.Count(expected.Contains);
            if (active != rules.ActivePuzzles) Err("énigmes", $"{active} énigmes actives ({rules.ActivePuzzles} attendues)");
            return seen.Count;
        }

        /// <summary>
        /// Vidéos : chacune placée une fois, comptes par type et par étage, indices dans la salle de leur
        /// énigme ou une salle voisine, pièces du dossier hors salle candidate, rares jamais en clair.
        /// </summary>
        void CheckVideos()
        {
            var targets = rules.VideoTargets;
            // "dossier" is not a video type but a counter for videos flagged Dossier. A video
            // typed "dossier" is therefore rejected as unknown.
            var counts = new Dictionary<string, int> { ["clue"] = 0, ["lore"] = 0, ["filler"] = 0, ["rare"] = 0, ["dossier"] = 0 };
            var placed = new HashSet<string>();
            var perFloor = new Dictionary<string, int>();
            int simpleAccess = 0;
            // Puzzles by id. The first entry wins when an id repeats, which CheckPuzzles reports.
            var puzzles = campaign.Data.Puzzles.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
            foreach (var v in campaign.Data.Videos)
            {
                if (!placed.Add(v.Id)) Err("vidéos", v.Id + " placée deux fois");
                // The per-floor count is taken before the type and room checks, so rejected and
                // repeated videos still count for their floor.
                perFloor[v.Floor] = perFloor.TryGetValue(v.Floor, out var n) ? n + 1 : 1;
                // A video of unknown type is skipped, so it is not counted by type and does not
                // get the room, clue or dossier checks that follow.
                if (!counts.ContainsKey(v.Type) || v.Type == "dossier") { Err("vidéos", v.Id + " : type inconnu " + v.Type); continue; }
                counts[v.Type]++;
                if (v.Dossier) counts["dossier"]++;
                var f = campaign.Floor(v.Floor);
                if (f == null || !f.HasRoom(v.Room)) { Err("vidéos", v.Id + " : pièce inconnue " + v.Floor + "/" + v.Room); continue; }
                // Extra pieces must lie in known rooms outside candidate rooms, on whatever floor
                // they name.
                foreach (var extra in v.ExtraPieces)
                {
                    var ef = campaign.Floor(extra.Floor);
                    if (ef == null || !ef.HasRoom(extra.Room)) Err("vidéos", v.Id + " : morceau dans une pièce inconnue " + extra.Floor + "/" + extra.Room);
                    else if (ef.HasTag(extra.Room, "candidate")) Err("vidéos", v.Id + " : morceau en salle candidate " + extra.Floor + "/" + extra.Room);
                }
                bool candidate = f.HasTag(v.Room, "candidate");
                // Videos of every type in candidate rooms are recorded in the report. The dossier
                // limit below counts only those flagged Dossier.
                if (candidate) report.VideosInCandidates.Add(v.Id);
                if (SimpleAccess(v)) simpleAccess++;
                if (v.Type == "clue")
                {
                    if (candidate) Err(f.Id, "vidéo d'indice " + v.Id + " en salle candidate (" + v.Room + ")");
                    // A clue video must name a known puzzle on the same floor, placed in the
                    // video's room or in a neighbouring one.
                    if (v.CluePuzzle == null || !puzzles.TryGetValue(v.CluePuzzle, out var puzzle)) Err("vidéos", v.Id + " : énigme d'indice inconnue " + v.CluePuzzle);
                    else if (puzzle.Floor != v.Floor) Err("vidéos", v.Id + " : son énigme " + v.CluePuzzle + " est à un autre étage");
                    else if (puzzle.Room != v.Room && !f.AreNeighbours(puzzle.Room, v.Room)) Err(f.Id, v.Id + " ni dans la salle de " + v.CluePuzzle + " (" + puzzle.Room + ") ni dans une salle voisine (" + v.Room + ")");
                }
                if (v.Dossier && candidate && SimpleAccess(v)) Err(f.Id, "pièce du dossier en accès simple " + v.Id + " en salle candidate");
                // A rare video may not use the "open" discovery mode.
                if (v.Type == "rare" && v.Discovery == "open") Err(f.Id, "rare " + v.Id + " en clair (une rare n'est jamais en évidence)");
            }
            // Types missing from the targets are not checked.
            foreach (var (type, found) in counts)
                if (targets.TryGetValue(type, out var target) && found != target) Err("vidéos", $"{found} vidéos « {type} » ({target} attendues)");
            // "total" is compared with the number of distinct placed ids, not with the number of
            // entries.
            if (targets.TryGetValue("total", out var total) && placed.Count != total) Err("vidéos", $"{placed.Count} vidéos ({total} attendues)");
            foreach (var (floor, n) in rules.VideosPerFloor)
            {
                // A floor named in the rules but holding no video counts as 0.
                perFloor.TryGetValue(floor, out var count);
                if (count != n) Err("vidéos", $"{floor} : {count} vidéos ({n} attendues)");
            }
            // Counts Dossier entries in the video list whose id was recorded in a candidate room.
            int inCandidates = campaign.Data.Videos.Count(v =>
                v.Dossier && report.VideosInCandidates.Contains(v.Id));
            if (inCandidates > rules.MaxDossierInCandidates)
                Err("vidéos", $"{inCandidates} pièces du dossier en salle candidate ({rules.MaxDossierInCandidates} au plus)");
            if (simpleAccess < rules.MinDossierSimpleAccess)
                Err("vidéos", $"{simpleAccess} pièces du dossier en accès simple ({rules.MinDossierSimpleAccess} au moins)");
            // Distinct video ids and the simple-access count are stored for the summary.
            report.PlacedVideos = placed.Count;
            report.DossierSimpleAccess = simpleAccess;
        }

        /// <summary>Compteurs par étage : sas, salles en dépression.</summary>
        void CheckFloorCounts()
        {
            // Rules map a floor id to named counts, each with an inclusive [min, max] range.
            // Unknown floor ids are skipped without an error.
            foreach (var (floorId, counts) in rules.FloorCounts)
            {
                var f = campaign.Floor(floorId);
                if (f == null) continue;
                foreach (var (key, range) in counts)
                {
                    int n;
                    string title;
                    // "airlocks" counts links flagged Airlock and "depressionRooms" counts rooms
                    // tagged "depression". Any other key is reported.
                    if (key == "airlocks") { n = f.Links.Count(l => l.Airlock); title = "sas à verrouillage croisé"; }
                    else if (key == "depressionRooms") { n = f.Rooms.Count(r => r.HasTag("depression")); title = "salles en dépression"; }
                    else { Err(f.Id, "compte inconnu « " + key + " »"); continue; }
                    // Both bounds are inclusive. The message shows the range as "min ou max".
                    if (n < range[0] || n > range[1])
                        Err(f.Id, $"{n} {title} ({range[0]} ou {range[1]} attendus)");
                }
            }
        }
    }
}
