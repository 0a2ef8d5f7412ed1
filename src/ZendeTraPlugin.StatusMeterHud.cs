/*
 * Draws the local player's status meters after each Hud.UpdateCrosshair, and hides them for good
 * after a drawing error.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        private void PatchStatusMeterHud()
        {
            PatchExactMethod(typeof(Hud), "UpdateCrosshair", new Type[] { typeof(Player), typeof(float) },
                null, nameof(StatusMeterHudPostfix), null, null, null, 0);
        }

        /// <summary>
        /// When drawing declines, the meters are hidden (fully when not wanted) and the shown flag
        /// takes the wanted value. An exception hides them, clears the flag and logs a warning only
        /// once.
        /// </summary>
        private static void StatusMeterHudPostfix(Hud __instance, Player player)
        {
            if (!LocalStatusMetersShown) return;
            try
            {
                if (!DrawStatusMeterHud(__instance, player, out bool wanted)) { HideStatusMeterHud(!wanted); LocalStatusMetersShown = wanted; }
            }
            catch (Exception ex)
            {
                LocalStatusMetersShown = false;
                HideStatusMeterHud(true);
                if (!StatusMeterHudWarned)
                {
                    StatusMeterHudWarned = true;
                    Log.LogWarning("Status meters: the HUD could not draw your meters (" + ex.GetType().Name + ": " + ex.Message + "); they stay hidden until a meter changes.");
                }
            }
        }
    }
}
