using System;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra.Sparring
{
    /// <summary>
    /// Defensive intent. Holding Block is a mutually exclusive Guard request when guarding is
    /// available; otherwise a dodgeable hit can choose Dodge.
    /// </summary>
    public enum DefenseAction
    {
        None,
        Dodge,
        Guard,
    }

    internal static class DefenseRules
    {
        /// <summary>
        /// Busy overrides everything. Guard wins over Dodge whenever both apply.
        /// </summary>
        public static DefenseAction Choose(bool busy, bool canGuard, bool guardHolds, bool dodgeable, bool canDodge)
        {
            if (busy)
            {
                return DefenseAction.None;
            }
            if (canGuard && guardHolds)
            {
                return DefenseAction.Guard;
            }
            return dodgeable && canDodge ? DefenseAction.Dodge : DefenseAction.None;
        }

        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float Clamp(float value, float min, float max)
            => Math.Min(max, Math.Max(min, value));

        /// <summary>
        /// Never goes below 0. With 10 available, cost 4 and rate 2, the result is 2.
        /// </summary>
        public static float Spend(float available, float cost, float rate)
            => Clamp(available - cost * rate, 0f, float.MaxValue);
    }
}
