/*
 * Runs one character's defensive roll. CanReact decides whether a hit may start one, Begin faces
 * the character along the hit, speeds up its animator and fires the dodge trigger, Update is
 * polled to end the roll, and Stop restores the animator speed. Publish mirrors the
 * invulnerability flag into the networked object's ZDO. Because this is a struct, the caller must
 * keep it in a field or pass it by reference, or the changes made by Begin, Update and Stop are
 * lost.
 */
using HarmonyLib;
using UnityEngine;

namespace ZendeTra.Sparring;

internal struct DodgeMotion
{
    internal bool Rolling, Invulnerable, SeenAnimation;
    /// <summary>
    /// originalSpeed is restored on Stop only while the animator still runs at appliedSpeed, so a
    /// speed that something else set in the meantime is left alone.
    /// </summary>
    float startedAt, originalSpeed, appliedSpeed;

    internal static bool CanReact(Humanoid actor, HitData hit, bool rolling)
    {
        if (!actor.IsOwner() || actor.IsDead() || actor.GetHealth() <= 0f || actor.InCutscene() || actor.IsTeleporting() || hit is null || hit.GetTotalDamage() <= 0f || hit.GetAttacker() == actor) return false;
        // A roll already in progress never starts another.
        if (rolling) return false;
        var attack = Native.Attack.Invoke(actor);
        // Stagger is checked both through the character and through the animator bool, and any
        // current attack must have finished.
        return !actor.InAttack() && !actor.InDodge() && !actor.IsStaggering() && actor.CanMove() && !actor.IsKnockedBack() && !actor.InMinorAction() && !actor.IsEncumbered() && !Native.Animator.Invoke(actor).GetBool(Native.StaggerHash) && (attack is null || attack.IsDone());
    }

    internal void Begin(Humanoid actor, HitData hit)
    {
        // Blocking is cleared and the block updated with zero time, so the roll does not begin
        // with a raised guard.
        Native.Blocking.Invoke(actor) = false;
        Native.UpdateBlock.Invoke(actor, 0f);
        var direction = hit.m_dir; direction.y = 0f;
        // A hit with almost no horizontal direction falls back to the reverse of the current
        // facing.
        if (direction.sqrMagnitude < .001f) direction = -actor.transform.forward;
        direction.Normalize();
        actor.transform.rotation = Quaternion.LookRotation(direction);
        Native.Body.Invoke(actor).rotation = actor.transform.rotation;
        Rolling = Invulnerable = true;
        SeenAnimation = false;
        startedAt = Time.time;
        var animator = Native.Animator.Invoke(actor);
        originalSpeed = animator.speed;
        // With originalSpeed 1 and RollSpeed 1.3 the animator runs at 1.3, while the fallen-roll
        // runtime keeps the speed at 1.
        appliedSpeed = originalSpeed * (ZendeTraPlugin.SparringBridge.FallenRollRuntime(actor) ? 1f : ZendeTraPlugin.SparringBridge.RollSpeed(actor));
        animator.speed = appliedSpeed;
        Native.Animation.Invoke(actor).SetTrigger("dodge");
        actor.AddNoise(5f);
        Publish(actor, IsInvulnerable(actor));
    }

    internal void Update(Humanoid actor)
    {
        if (!Rolling) return;
        var animator = Native.Animator.Invoke(actor);
        var inDodge = Native.AnimationHasTag(animator, Native.DodgeHash);
        if (inDodge) SeenAnimation = true;
        // The roll ends once the dodge animation has been seen and then left, on stagger or death,
        // or when after 0.25 seconds neither the tag nor the trigger bool has shown up.
        if (SeenAnimation && !inDodge || actor.IsStaggering() || actor.IsDead() || !inDodge && !animator.GetBool(Native.DodgeHash) && Time.time > startedAt + .25f) Stop(actor);
        else Publish(actor, actor.IsDodgeInvincible());
    }

    /// <summary>
    /// Both flags must be set, and the animator must hold the dodge bool or be in or entering a
    /// dodge-tagged state.
    /// </summary>
    internal bool IsInvulnerable(Humanoid actor) => Rolling && Invulnerable && (Native.Animator.Invoke(actor).GetBool(Native.DodgeHash) || Native.AnimationHasTag(Native.Animator.Invoke(actor), Native.DodgeHash));

    internal void Stop(Humanoid actor)
    {
        if (Rolling && actor)
        {
            var animator = Native.Animator.Invoke(actor);
            if (!ZendeTraPlugin.SparringBridge.FallenRollRuntime(actor) && Mathf.Approximately(animator.speed, appliedSpeed)) animator.speed = originalSpeed;
        }
        Rolling = Invulnerable = false;
        // The Unity null check skips publishing for a destroyed actor, but the flags are still
        // cleared.
        if (actor) Publish(actor, false);
    }

    static void Publish(Humanoid actor, bool value)
    {
        var view = Native.View.Invoke(actor);
        // Only the owner writes, and only when the stored flag differs from the new value.
        if (view && view.IsValid() && view.IsOwner() && view.GetZDO().GetBool(ZDOVars.s_dodgeinv, false) != value) view.GetZDO().Set(ZDOVars.s_dodgeinv, value);
    }
}
