using System;
using UnityEngine;
using Winemaking.Features.JokeWines;

namespace Winemaking.Features.TailwindSail
{
    /// Numbers behind Tailwind's effect on a ship: boost, gust and cap fractions, the gust's
    /// shape over time, and the own-wind force laid along the ship's course.
    internal static class TailwindSailMath
    {
        /// <summary>
        /// Approach moves by 1 per FadeSeconds, so a full change from 0 to 1 takes one second.
        /// </summary>
        public const float FadeSeconds = 1f;

        /// A gust rises over the first share of its own length, holds at full strength through
        /// the middle, and goes out over the rest.
        public const float GustRiseShare = 0.15f;
        public const float GustHoldShare = 0.6f;

        /// <summary>
        /// Star counts are clamped to a level, which indexes the four-entry arrays in
        /// TailwindParams.
        /// </summary>
        public static int Level(int stars) => JokeFxState.ClampStars(stars);

        public static float Boost(TailwindParams p, int stars) => p.BoostPercent[Level(stars)] / 100f;

        public static float Gust(TailwindParams p, bool special) => (special ? p.GustSpecialPercent : p.GustPercent) / 100f;

        public static float OarsMultiple(TailwindParams p, int stars) => p.HeadwindVsOarsPercent[Level(stars)] / 100f;

        public static float Cap(TailwindParams p) => p.MaxPercent / 100f;

        /// <summary>
        /// Constant boost and gusts are added and then kept between 0 and the cap; for example, 8%
        /// + 30% with a 30% cap gives 0.3.
        /// </summary>
        public static float Total(TailwindParams p, float constant, float gusts) => Mathf.Clamp(constant + gusts, 0f, Cap(p));

        /// Strength of an extra force, in order of the squared speed at which it is added.
        public static float ForceMultiplier(float s) => (1f + s) * (1f + s);

        /// How much of a gust is there age seconds in: zero outside its length, one at its middle.
        public static float GustShape(double age, float duration)
        {
            if (duration <= 0f || age < 0.0 || age >= duration)
            {
                return 0f;
            }
            // With a 2 s gust, it rises over 0 to 0.3 s, holds to 1.2 s, then falls to zero at 2
            // s.
            float t = (float)(age / duration);
            if (t < GustRiseShare)
            {
                return Smooth(t / GustRiseShare);
            }
            if (t < GustHoldShare)
            {
                return 1f;
            }
            return 1f - Smooth((t - GustHoldShare) / (1f - GustHoldShare));
        }

        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep: starts and ends with zero slope, with 0.5 at the midpoint.
            return t * t * (3f - 2f * t);
        }

        /// The force one oar stroke pushes over a step.
        public static float OarsForcePerStep(float backwardForce, float dt) => backwardForce * dt;

        /// The own wind's force: the multiple squared, times the oars' force per step and the sail size.
        public static float OwnWindForce(float m, float oarsForcePerStep, float sailSize) => m * m * oarsForcePerStep * sailSize;

        /// Raises the force's component along the course to at least the own-wind force.
        /// Returned lift is the magnitude added along the course; zero if the force already pulls that hard.
        public static Vector3 LiftToCourse(Vector3 force, Vector3 course, float own, out float lift)
        {
            if (own <= 0f)
            {
                lift = 0f;
                return force;
            }
            float along = Vector3.Dot(force, course);
            // The force's own sideways part is kept; only the component along the course is raised
            // to own.
            lift = along < own ? own - along : 0f;
            if (lift <= 0f)
            {
                return force;
            }
            return force + course * lift;
        }

        /// Eases in and out equally quickly, over a fixed number of seconds.
        public static float Approach(float value, float target, float dt) => Mathf.MoveTowards(value, target, dt / FadeSeconds);

        public static int HeadwindShownPercent(TailwindParams p, int stars)
        {
            int level = Level(stars);
            double boost = Math.Min(p.BoostPercent[level], p.MaxPercent);
            // Headwind speed over oars, with the capped boost on top, as a percentage above 100.
            // For example, 113% with an 8% boost gives 113 × 1.08 − 100 = 22.04, shown as 22.
            double sailing = p.HeadwindVsOarsPercent[level] * (100.0 + boost) / 100.0 - 100.0;
            // Rounding to four places first removes float noise, so an exact .5 is rounded away
            // from zero.
            return (int)Math.Round(Math.Round(sailing, 4), MidpointRounding.AwayFromZero);
        }
    }
}
