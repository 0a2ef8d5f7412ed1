/*
 * Predicts whether a block would hold without committing it. The hit's damage is scaled, filtered
 * through the blocker's modifiers and armor-reduced to get block power, stamina drain and stagger
 * damage. The damage and any partner stamina prediction are restored in finally.
 */
using UnityEngine;

namespace ZendeTra.Sparring;

internal static class GuardPrediction
{
    internal static bool WouldHold(Partner partner, HitData hit, ItemDrop.ItemData blocker) => WouldHold(partner.Actor, hit, blocker, partner);

    internal static bool WouldHold(Humanoid actor, HitData hit, ItemDrop.ItemData blocker, Partner partner = null)
    {
        var originalDamage = hit.m_damage;
        try
        {
            var attacker = hit.GetAttacker();
            // Difficulty and enemy damage scaling are applied only to attackers that the bridge
            // does not count as combatants.
            if (attacker != null && !ZendeTraPlugin.SparringBridge.IsCombatant(attacker))
            {
                hit.m_damage = hit.m_damage.Clone();
                hit.ApplyModifier(Game.instance.GetDifficultyDamageScalePlayer(actor.transform.position));
                hit.ApplyModifier(Game.m_enemyDamageRate);
            }
            using var block = ZendeTraPlugin.SparringBridge.BeginBlock(actor, hit, blocker);
            // A hit travelling the same way the actor faces arrives from behind and cannot be
            // blocked.
            if (Vector3.Dot(hit.m_dir, actor.transform.forward) > 0f) return false;
            var blockTimer = Native.BlockTimer.Invoke(actor);
            // The block is timed when the item's bonus exceeds 1 and the block timer is set (not
            // -1) and below 0.25 seconds.
            var timed = blocker.m_shared.m_timedBlockBonus > 1f && blockTimer != -1f && blockTimer < .25f;
            var power = blocker.GetBlockPower(actor.GetSkillFactor(Skills.SkillType.Blocking));
            if (timed) { power *= blocker.m_shared.m_timedBlockBonus; actor.GetSEMan().ModifyTimedBlockBonus(ref power); }
            if (power <= 0f || !DefenseRules.Finite(power)) return false;
            var damage = hit.m_damage;
            // Resistances are applied only to take the blocked amount, and the damage is put back
            // on the next lines.
            if (blocker.m_shared.m_damageModifiers.Count > 0) { var modifiers = default(HitData.DamageModifiers); modifiers.Apply(blocker.m_shared.m_damageModifiers); hit.ApplyResistance(modifiers, out _); }
            var blocked = hit.m_damage;
            hit.m_damage = damage;
            var remaining = blocked; remaining.ApplyArmor(power);
            var committedPotential = blocked.GetTotalBlockableDamage() - remaining.GetTotalBlockableDamage();
            // With committed damage 20 and power 40 the drain is half of m_blockStaminaDrain, and
            // the clamp caps it at the full drain.
            var drain = ZendeTraPlugin.SparringBridge.CostUsesTimedBlock(timed, actor, attacker) ? actor.m_perfectBlockStaminaDrain : actor.m_blockStaminaDrain * Mathf.Clamp01(committedPotential / power);
            // A modifier of -0.2 turns a drain of 10 into 8.
            drain += drain * actor.GetEquipmentBlockStaminaModifier();
            drain = ZendeTraPlugin.SparringBridge.BlockCost(actor.GetSEMan(), drain);
            if (!DefenseRules.Finite(drain)) return false;
            if (partner != null)
            {
                // A non-positive drain refunds stamina, capped at the partner's maximum;
                // HasStamina then reads this predicted value.
                partner.PredictedStamina = drain > 0f ? ZendeTraPlugin.SparringBridge.AfterStaminaSpend(partner, drain) : Mathf.Min(partner.Data.MaxStamina, partner.Stamina - drain);
                if (!ZendeTraPlugin.SparringBridge.HasStamina(partner, 0f)) return false;
            }
            else if (!actor.HaveStamina(Mathf.Max(0f, drain))) return false;
            return !ZendeTraPlugin.SparringBridge.WouldStagger(actor, remaining.GetTotalStaggerDamage());
        }
        finally { if (partner != null) partner.PredictedStamina = null; hit.m_damage = originalDamage; }
    }
}
