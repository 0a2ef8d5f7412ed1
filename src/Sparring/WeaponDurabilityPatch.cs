/*
 * Patches four Attack methods. A postfix marks a partner's durability as dirty after each attack
 * while debug sparring is active. A transpiler widens the owner check before durability use so
 * that partners with custom gear pass it too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace ZendeTra.Sparring;

[HarmonyPatch]
internal static class WeaponDurabilityPatch
{
    static IEnumerable<MethodBase> TargetMethods() => new[]
    {
        "ProjectileAttackTriggered", "DoNonAttack", "DoAreaAttack", "DoMeleeAttack"
    }.Select(name => AccessTools.Method(typeof(Attack), name));

    static void Postfix(Attack __instance)
    {
        if (ZendeTraPlugin.DebugSparringActive && Partner.TryGet(Native.AttackOwner.Invoke(__instance), out var partner)) partner.MarkDurabilityDirty();
    }

    [HarmonyPriority(-1)]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var durability = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_useDurability));
        var owner = AccessTools.Field(typeof(Attack), "m_character");
        // Indexes are kept with each instruction so the match position can anchor the insertion.
        var matches = code.Select((instruction, index) => (instruction, index)).Where(pair => pair.instruction.LoadsField(durability)).ToList();
        if (matches.Count != 1) throw new InvalidOperationException(__originalMethod.Name + " durability predicate changed.");

        // The expected shape is a load of m_useDurability, a load of m_character three
        // instructions later, then a call returning bool and a brfalse.
        var insert = matches[0].index + 4;
        // Any deviation throws, so the insertion never lands in an unexpected sequence.
        if (insert + 1 >= code.Count || !code[insert - 1].LoadsField(owner) || code[insert].operand is not MethodInfo { ReturnType: var result } || result != typeof(bool) || code[insert + 1].opcode != OpCodes.Brfalse && code[insert + 1].opcode != OpCodes.Brfalse_S) throw new InvalidOperationException(__originalMethod.Name + " durability identity sequence changed.");
        var include = AccessTools.Method(typeof(EquipmentUpdatePatch), nameof(EquipmentUpdatePatch.IncludePartner));
        // With the bool still on the stack, the attack's character is loaded and IncludePartner is
        // called. Its result replaces the bool that brfalse tests, so a false vanilla result can
        // become true for a partner with custom gear.
        code.InsertRange(insert + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, owner), new CodeInstruction(OpCodes.Call, include) });
        return code;
    }
}
