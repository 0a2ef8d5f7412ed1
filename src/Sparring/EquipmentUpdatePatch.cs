/*
 * Rewrites Humanoid.UpdateEquipment so that its one IsPlayer check also passes for partners whose
 * data enables custom gear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace ZendeTra.Sparring;

[HarmonyPatch(typeof(Humanoid), "UpdateEquipment")]
internal static class EquipmentUpdatePatch
{
    [HarmonyPriority(-1)]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var identity = AccessTools.Method(typeof(Character), nameof(Character.IsPlayer));
        var matches = code.Where(instruction => instruction.Calls(identity)).ToList();
        // Throwing when the call count is not exactly one makes the patch fail instead of
        // rewriting the wrong call.
        if (matches.Count != 1) throw new InvalidOperationException("Humanoid.UpdateEquipment player predicate changed.");
        // The Character already on the stack for the instance call becomes the argument of the
        // static replacement.
        matches[0].opcode = OpCodes.Call;
        matches[0].operand = AccessTools.Method(typeof(EquipmentUpdatePatch), nameof(UsesPlayerGear));
        return code;
    }

    static bool UsesPlayerGear(Character actor) => actor.IsPlayer() || Partner.TryGet(actor, out var partner) && partner.Data.CustomGear;

    /// <summary>
    /// Takes the result of a check the game has already made; WeaponDurabilityPatch injects it
    /// right after that check.
    /// </summary>
    internal static bool IncludePartner(bool vanilla, Character actor) => vanilla || Partner.TryGet(actor, out var partner) && partner.Data.CustomGear;
}
