using System;
using System.Collections.Generic;

namespace Submersion.Model
{
    /// <summary>
    /// Défis permanents du catalogue, et ce qu'un floor, une campagne ou une
    /// énigme du jour fait gagner.
    /// </summary>
    public static class Challenges
    {
        public const string NoHint = "no_hint";
        public const string NoRoomLost = "no_room_lost";
        // Aucune délégation sur la campagne.
        public const string NoDelegation = "no_delegation";
        public const string NobodyDown = "nobody_down";
        public const string PowerOn = "n5_power_on";
        // Drapeau du chapitre disjoncteur, accolé au floor affecté.
        public const string ShockFlag = "decharge";
        // Chaque vidéo du floor.
        public const string AllVideos = "all_videos";
        // Sans le cadeau du chapitre N-4.
        public const string NoHeater = "n4_no_heater";
        // Sans le cadeau du chapitre N-3.
        public const string NoFullDose = "n3_no_full_dose";
        // Cinq annulations de brèche sur le floor.
        public const string BreachCancels = "breach_cancels";
        public const string DailyNoEmergency = "daily_no_emergency";
        // Un joueur seul, en Standard.
        public const string SoloStandard = "solo_standard";
        // Campagne finie en Abyssale.
        public const string AbyssalCampaign = "abyssal_campaign";

        /// <summary>
        /// ShockFlag is a floor flag, not a challenge, so it is left out of the catalogue.
        /// </summary>
        public static readonly string[] All =
        {
            NoHint, NoRoomLost, NoDelegation, NobodyDown, PowerOn, AllVideos,
            NoHeater, NoFullDose, BreachCancels, DailyNoEmergency, SoloStandard, AbyssalCampaign,
        };

        /// <summary>Défis gagnés par une campagne finie.</summary>
        public static System.Collections.Generic.List<string> ForCampaign(CampaignState state, bool finished)
        {
            if (state == null) throw new ArgumentNullException("state");
            var won = new System.Collections.Generic.List<string>();
            // An unfinished campaign wins nothing, even with zero delegations.
            if (!finished) return won;
            if (state.Delegations == 0) won.Add(NoDelegation);
            if (state.Difficulty == Difficulty.Abyssal) won.Add(AbyssalCampaign);
            return won;
        }

        /// <summary>Énigme du jour réussie sans urgence.</summary>
        public static System.Collections.Generic.List<string> ForDailyFloor(FloorStats s, bool daily)
        {
            if (s == null) throw new ArgumentNullException("s");
            // Returns a new, possibly empty list in every case, never null.
            return daily && s.Emergencies == 0 ? new System.Collections.Generic.List<string> { DailyNoEmergency } : new System.Collections.Generic.List<string>();
        }

        /// <summary>Chaque vidéo du floor au catalogue est parmi les clips vus (un floor sans vidéo n'en gagne rien).</summary>
        public static bool AllVideosOf(CampaignData data, IEnumerable<string> clips, string floor)
        {
            if (data == null) throw new ArgumentNullException("data");
            var seen = new HashSet<string>(clips ?? new string[0]);
            var videos = data.Videos.FindAll(v => v != null && v.Floor == floor);
            return videos.Count > 0 && videos.TrueForAll(v => seen.Contains(v.Id));
        }

        /// <summary>Défis gagnés sur un floor. Joué seul en Standard, il gagne solo_standard.</summary>
        public static List<string> ForFloor(string floor, FloorStats s, int players, Difficulty difficulty, bool allVideos)
        {
            if (s == null) throw new ArgumentNullException("s");
            var won = new List<string>();
            if (s.Hints == 0) won.Add(NoHint);
            if (s.RoomsCondemned == 0) won.Add(NoRoomLost);
            if (s.Downs == 0) won.Add(NobodyDown);
            // PowerOn is only possible on N-5, and only while the floor stats lack the "decharge"
            // flag.
            if (floor == "N-5" && !s.Has(ShockFlag)) won.Add(PowerOn);
            if (allVideos) won.Add(AllVideos);
            // NoHeater is only possible on N-4, and only when the floor never recorded the
            // "chaufferette" flag.
            if (floor == "N-4" && !s.Has("chaufferette")) won.Add(NoHeater);
            if (floor == "N-3" && !s.DoseMaxed) won.Add(NoFullDose);
            // Five or more cancels qualify.
            if (s.BreachCancels >= 5) won.Add(BreachCancels);
            // This award is what lets WeeklyChallenge.Completed count solo_standard.
            if (players == 1 && difficulty == Difficulty.Standard) won.Add(SoloStandard);
            return won;
        }
    }
}
