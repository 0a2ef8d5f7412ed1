/*
 * Harmony patches that make a sparring partner, found through Partner.TryGet, use the game's
 * dodge, attack, armor, durability and stamina code. Each patch checks for a Partner and leaves
 * the native result alone for other characters, except where ZendeTraPlugin.SparringBridge is
 * consulted for non-partners too. Postfixes adjust native results or charge stamina through
 * SpendStamina. Changes in gear and wear are reported back through MarkInventoryDirty and
 * MarkDurabilityDirty.
 */
using HarmonyLib;
using System;
using System.Linq.Expressions;
using UnityEngine;

namespace ZendeTra.Sparring
{
    /// <summary>
    /// The OR keeps any native true and adds the partner's own Rolling flag.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.InDodge))]
    static class InDodgePatch { [HarmonyPriority(Priority.First)]
static void Postfix(Character __instance, ref bool __result){if(Partner.TryGet(__instance,out var p))__result|=p.Rolling;} }

    [HarmonyPatch(typeof(Character), nameof(Character.IsDodgeInvincible))]
    static class DodgeInvinciblePatch
    {
        [HarmonyPriority(Priority.First)]
        static void Postfix(Character __instance, ref bool __result)
        {
            if(!Partner.TryGet(__instance,out var p))return;
            // A non-owner cannot see the owner's local state, so it reads the flag from the shared
            // ZDO. The owner asks IsInvulnerable unless FallenRollRuntime holds and the roll
            // animation has already started, in which case the native result stands.
            if(!p.View.IsOwner())__result|=p.View.GetZDO().GetBool(ZDOVars.s_dodgeinv,false);
            else if(!ZendeTraPlugin.SparringBridge.FallenRollRuntime(p.Actor)||!p.HasEnteredRollAnimation)
                __result|=p.IsInvulnerable();
        }
    }

    [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.DodgeMortal))]
    static class DodgeMortalPatch
    {
        /// <summary>
        /// Fires on the dodge animation's mortal event while the bridge is Active. Partners clear
        /// DodgeInvulnerable, and any other owner goes to EndWarriorInvincibility.
        /// </summary>
        static void Postfix(CharacterAnimEvent __instance){
            if(!ZendeTraPlugin.SparringBridge.Active)return;
            var owner=Native.EventOwner(__instance);
            if(Partner.TryGet(owner,out var p))p.DodgeInvulnerable=false;
            else ZendeTraPlugin.SparringBridge.EndWarriorInvincibility(owner);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    static class AttackGatePatch
    {
        /// <summary>
        /// Priority -1 is below Harmony's Priority.Last (0), so this prefix runs after the others.
        /// Returning false skips StartAttack and reports false when ReactiveDefense holds, or for a
        /// partner that is dodging or blocking.
        /// </summary>
        [HarmonyPriority(-1)]
        static bool Prefix(Humanoid __instance,ref bool __result)
        {
            if(!ZendeTraPlugin.SparringBridge.ReactiveDefense(__instance)&&
            (!Partner.TryGet(__instance,out var p)||!((Character)__instance).InDodge()&&!Native.Blocking(__instance))) return true;
            __result=false;
            return false;
        }
        /// <summary>
        /// If an attack starts while the partner is still rolling, the roll is stopped.
        /// </summary>
        static void Postfix(Humanoid __instance,bool __result)
        {if(__result&&Partner.TryGet(__instance,out var p)&&p.Rolling)p.StopDodge();}
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
    static class KeepEquippedWeaponPatch
    {
        static bool Prefix(Humanoid humanoid,ref ItemDrop.ItemData __result)
        {
            // Partners with custom gear skip the native choice and always attack with the weapon
            // they hold.
            if(!Partner.TryGet(humanoid,out var p) || !p.Data.CustomGear)return true;
            __result=humanoid.GetCurrentWeapon();
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyArmorDamageMods))]
    static class ArmorResistancePatch
    {
        static void Postfix(Character __instance,ref HitData.DamageModifiers mods)
        {
            if(!Partner.TryGet(__instance,out var p) || !p.Data.CustomGear)return;
            foreach(var item in p.Actor.GetInventory().GetAllItems())
                if(item.m_equipped && Snapshot.IsArmor(item))mods.Apply(item.m_shared.m_damageModifiers);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.DamageArmorDurability))]
    static class ArmorDurabilityPatch
    {
        static void Postfix(Character __instance,HitData hit)
        {
            if(!Partner.TryGet(__instance,out var p)||!p.Data.CustomGear)return;
            float damage=hit.GetTotalPhysicalDamage()+hit.GetTotalElementalDamage();
            if(damage<=0f)return;
            ItemDrop.ItemData selected=null;var count=0;
            foreach(var item in p.Actor.GetInventory().GetAllItems())
                if(item.m_equipped&&Snapshot.IsArmor(item)&&UnityEngine.Random.Range(0,++count)==0)selected=item;
            if(selected!=null)
            {
                ZendeTraPlugin.SparringBridge.DamageArmorDurability(selected,damage);
                p.MarkDurabilityDirty();
            }
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyAttackStaminaUsage))]
    static class AttackEquipmentCostPatch
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(SEMan __instance,ref float baseStaminaUse,ref float staminaUse)
        {
            // Skipped when the bridge says it handles equipment attack cost for this actor.
            if(ZendeTraPlugin.SparringBridge.Active&&Partner.TryGet(Native.EffectsOwner(__instance),out var p)
            &&!ZendeTraPlugin.SparringBridge.HandlesAttackEquipmentCost(p.Actor)){
                // A summed AttackModifier of 0.2 raises a 10-stamina swing to 12.
                baseStaminaUse*=1f+p.Data.AttackModifier;
                staminaUse*=1f+p.Data.AttackModifier;
            }
        }
    }

    [HarmonyPatch(typeof(Character),nameof(Character.CheckRun))]
    static class RunCostPatch
    {
        static void Postfix(Character __instance,Vector3 moveDir,float dt,ref bool __result)
        {
            if(!__result || !Partner.TryGet(__instance,out var p) || __instance.IsBlocking())return;
            // Skill scales drain linearly: a factor of 0 keeps it, and a factor of 1 halves it.
            float drain=ZendeTraPlugin.SparringBridge.RunDrain(p.Data.RunDrain)*Mathf.Lerp(1,.5f,__instance.GetSkillFactor(Skills.SkillType.Run));
            // The run modifier is applied to the value already changed by movement. Drain 10 with
            // MovementModifier -0.1 gives 11, then RunModifier 0.2 gives 13.2.
            drain-=drain*p.Data.MovementModifier;drain+=drain*p.Data.RunModifier;
            __instance.GetSEMan().ModifyRunStaminaDrain(drain,ref drain,moveDir,true);
            p.SpendStamina(dt*drain*Game.m_moveStaminaRate);
            // The run continues only while HasStamina reports stamina left.
            __result=ZendeTraPlugin.SparringBridge.HasStamina(p,0);
        }
    }

    [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.SetupEquipment))]
    static class EquipmentChangedPatch
    {
        static void Postfix(Humanoid __instance)
        {if(Partner.TryGet(__instance,out var p))p.MarkInventoryDirty();}
    }

    [HarmonyPatch(typeof(Humanoid),nameof(Humanoid.DrainEquipedItemDurability))]
    static class EquipmentDurabilityPatch
    {
        static void Prefix(Humanoid __instance,ItemDrop.ItemData item,out float __state)
        {__state=Partner.TryGet(__instance,out _)?item==null?0f:item.m_durability:float.NaN;}

        static void Postfix(Humanoid __instance,ItemDrop.ItemData item,float __state)
        {
            if(!float.IsNaN(__state)&&item!=null&&item.m_durability!=__state&&
                Partner.TryGet(__instance,out var p))p.MarkDurabilityDirty();
        }
    }

    [HarmonyPatch(typeof(Character),nameof(Character.OnJump))]
    static class JumpCostPatch
    {
        static void Postfix(Character __instance)
        {
            if(!Partner.TryGet(__instance,out var p))return;
            // With usage 10, movement modifier -0.05 and jump modifier 0.1, the cost is 10 × 1.15
            // = 11.5 before status effects and the move-stamina rate.
            float use=__instance.m_jumpStaminaUsage*(1f-__instance.GetEquipmentMovementModifier()+__instance.GetEquipmentJumpStaminaModifier());
            __instance.GetSEMan().ModifyJumpStaminaUsage(use, ref use,true);
            p.SpendStamina(use*Game.m_moveStaminaRate);
        }
    }
}
