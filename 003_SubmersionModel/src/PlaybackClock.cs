using System;

namespace Submersion.Model
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    /// <summary>Règles pures de la lecture vidéo partagée.
    /// Le temps est en secondes, fourni par l'appelant : ce module ne lit pas
    /// l'horloge, il calcule la position et décide des transitions.</summary>
    public static class PlaybackClock
    {
        /// <summary>Recale les postes qui s'écartent de plus de 0,3 s.</summary>
        public const double Resync = 0.3;

        /// <summary>Rayon d'audition d'une vidéo partagée.</summary>
        public const double HearingRange = 6.0;

        /// <summary>Démarre une vidéo depuis <paramref name="from"/>, bornée à sa durée.</summary>
        public static Playback Play(string clip, double duration, ulong controller, double now,
            double from = 0)
        {
            // Start is the clock anchor and Offset the position at that anchor; while playing,
            // position is Offset + (now - Start). from is clamped into [0, duration].
            return new Playback
            {
                Clip = clip,
                State = PlaybackState.Playing,
                Start = now,
                Offset = Math.Max(0, Math.Min(from, duration)),
                Duration = duration,
                Controller = controller
            };
        }

        /// <summary>Position courante : figée en pause, calculée depuis l'ancrage en lecture.</summary>
        public static double Position(Playback p, double now)
        {
            // Paused and stopped both return the frozen offset.
            if (p.State != PlaybackState.Playing)
            {
                return p.Offset;
            }
            // Offset 10, Start 100, now 104.5 gives 14.5; the clamp keeps a late or early now
            // inside [0, Duration].
            return Math.Max(0, Math.Min(p.Duration, p.Offset + (now - p.Start)));
        }

        /// <summary>Met en pause en figeant la position.</summary>
        public static Playback Pause(Playback p, double now)
        {
            // Every transition returns the updated playback; callers must keep the returned value.
            if (p.State != PlaybackState.Playing)
            {
                return p;
            }
            // Offset must be frozen before the state changes, since Position reads the state.
            p.Offset = Position(p, now);
            p.State = PlaybackState.Paused;
            return p;
        }

        /// <summary>Reprend une pause sans saut.</summary>
        public static Playback Resume(Playback p, double now)
        {
            if (p.State != PlaybackState.Paused)
            {
                return p;
            }
            // Moving the anchor to now keeps Offset as the position, so the paused time adds no
            // jump.
            p.Start = now;
            p.State = PlaybackState.Playing;
            return p;
        }

        /// <summary>Arrête et ramène la tête de lecture au début.</summary>
        public static Playback Stop(Playback p)
        {
            p.State = PlaybackState.Stopped;
            p.Offset = 0;
            return p;
        }

        /// <summary>Place la tête de lecture, bornée à la durée. Sans effet sur une lecture
        /// arrêtée.</summary>
        public static Playback Seek(Playback p, double position, double now)
        {
            // Seeking while stopped is ignored, so a stop always restarts from 0.
            double clamped = Math.Max(0, Math.Min(p.Duration, position));
            switch (p.State)
            {
                case PlaybackState.Stopped:
                    return p;
                case PlaybackState.Paused:
                    p.Offset = clamped;
                    return p;
                case PlaybackState.Playing:
                    p.Offset = clamped;
                    // Resetting the anchor makes Position return exactly clamped right after the
                    // seek.
                    p.Start = now;
                    return p;
                default:
                    return p;
            }
        }

        /// <summary>Vrai si la lecture en cours est arrivée au bout.</summary>
        public static bool Finished(Playback p, double now)
        {
            // A paused or stopped playback is never finished.
            return p.State == PlaybackState.Playing && Position(p, now) >= p.Duration;
        }

        /// <summary>Cale le poste local lorsqu'il s'écarte de plus de 0,3 s.</summary>
        public static bool NeedsSeek(double local, Playback p, double now)
        {
            // Exactly 0.3 s apart needs no seek.
            return Math.Abs(local - Position(p, now)) > Resync;
        }

        /// <summary>Vrai si <paramref name="client"/> est le poste de contrôle.</summary>
        public static bool CanControl(Playback p, ulong client)
        {
            return p.Controller == client;
        }

        /// <summary>En lecture partagée : met en pause / reprend selon que le
        /// plus proche est hors ou dans le rayon d'audition de 6 m, en ancrant sur
        /// la position courante.</summary>
        public static Playback ByDistance(Playback p, double nearest, double now)
        {
            // Exactly 6 m counts as in range, so it keeps or resumes playing.
            if (p.State == PlaybackState.Playing && nearest > HearingRange)
            {
                return Pause(p, now);
            }
            if (p.State == PlaybackState.Paused && nearest <= HearingRange)
            {
                return Resume(p, now);
            }
            return p;
        }

        /// <summary>
        /// Passe le contrôle à l'audible le plus proche quand le poste de contrôle n'est plus
        /// audible. Sans audible, le contrôle est conservé.
        /// </summary>
        public static Playback HandOver(Playback playback,
            IReadOnlyDictionary<ulong, double> distances)
        {
            if (distances == null)
            {
                throw new ArgumentNullException(nameof(distances));
            }
            // A controller present in distances keeps control; otherwise it goes to the nearest
            // entry.
            if (distances.Count == 0 || distances.ContainsKey(playback.Controller))
            {
                return playback;
            }

            bool have = false;
            ulong best = 0;
            double bestDistance = 0;
            foreach (KeyValuePair<ulong, double> pair in distances)
            {
                // Ties go to the lowest client id, so the choice does not depend on dictionary
                // order.
                if (!have || pair.Value < bestDistance ||
                    (pair.Value == bestDistance && pair.Key < best))
                {
                    have = true;
                    best = pair.Key;
                    bestDistance = pair.Value;
                }
            }

            Playback result = playback;
            result.Controller = best;
            return result;
        }

        /// <summary>Temps restant, en secondes, depuis la position à <paramref name="now"/>.</summary>
        public static double Remaining(Playback p, double now)
        {
            return Math.Max(0, p.Duration - Position(p, now));
        }

        /// <summary>Avancement de la lecture dans [0, 1].</summary>
        public static double Progress(Playback p, double now)
        {
            // Avoids dividing by zero on an empty or invalid duration.
            if (p.Duration <= 0)
            {
                return 0;
            }
            return Math.Max(0, Math.Min(1, Position(p, now) / p.Duration));
        }

        /// <summary>Horodate d'affichage, <c>"M:SS"</c>.</summary>
        public static string Clock(double seconds)
        {
            // Negative and NaN give "0:00"; minutes are not capped at 59, so 3725.9 s reads
            // "62:05".
            long whole = seconds > 0 ? (long)Math.Floor(seconds) : 0;
            long minutes = whole / 60;
            long secs = whole % 60;
            return minutes.ToString(CultureInfo.InvariantCulture) + ":" + secs.ToString("00", CultureInfo.InvariantCulture);
        }
    }
}
