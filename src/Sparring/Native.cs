/*
 * Holds reflection accessors to private fields and methods of game types, resolved once when the
 * class is first used, so callers can read and write them through FieldRef and delegate calls. It
 * also clones items with independent shared data and tests animator state tags.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra.Sparring;

internal static class Native
{
    internal static readonly AccessTools.FieldRef<Character, ZNetView> View = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
    internal static readonly AccessTools.FieldRef<Character, Animator> Animator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    internal static readonly AccessTools.FieldRef<Character, ZSyncAnimation> Animation = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
    internal static readonly AccessTools.FieldRef<Character, Rigidbody> Body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
    internal static readonly AccessTools.FieldRef<Character, bool> Blocking = AccessTools.FieldRefAccess<Character, bool>("m_blocking");
    internal static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    internal static readonly AccessTools.FieldRef<Humanoid, Attack> Attack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    internal static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
    internal static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> EventOwner = AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
    internal static readonly AccessTools.FieldRef<SEMan, Character> EffectsOwner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
    internal static readonly AccessTools.FieldRef<MonsterAI, Character> Target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    internal static readonly AccessTools.FieldRef<Player, float> BaseStamina = AccessTools.FieldRefAccess<Player, float>("m_maxStamina");
    internal static readonly AccessTools.FieldRef<Player, float> BaseEitr = AccessTools.FieldRefAccess<Player, float>("m_maxEitr");
    internal static readonly Action<Humanoid, float> UpdateBlock = AccessTools.MethodDelegate<Action<Humanoid, float>>(AccessTools.Method(typeof(Humanoid), "UpdateBlock"));
    internal static readonly Func<Humanoid, ItemDrop.ItemData> Blocker = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));
    /// <summary>
    /// A delegate to MemberwiseClone gives a shallow copy of an item's shared data.
    /// </summary>
    internal static readonly Func<object, object> CloneShared = AccessTools.MethodDelegate<Func<object, object>>(AccessTools.Method(typeof(object), "MemberwiseClone"));
    internal static readonly Action<MonsterAI, bool> Alert = AccessTools.MethodDelegate<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted"));
    /// <summary>
    /// The same hash serves as an animator bool parameter and as a state tag.
    /// </summary>
    internal static readonly int DodgeHash = UnityEngine.Animator.StringToHash("dodge");
    internal static readonly int StaggerHash = UnityEngine.Animator.StringToHash("stagger");

    /// <summary>
    /// Makes an unequipped copy of an item whose shared data and damage modifier list can be edited
    /// without changing the source item.
    /// </summary>
    internal static ItemDrop.ItemData CloneItem(ItemDrop.ItemData item)
    {
        var clone = item.Clone();
        clone.m_shared = (ItemDrop.ItemData.SharedData)CloneShared(item.m_shared);
        // The shallow copy would still share the modifier list, so a new list is built from it.
        clone.m_shared.m_damageModifiers = new List<HitData.DamageModPair>(item.m_shared.m_damageModifiers);
        clone.m_equipped = false;
        return clone;
    }

    /// <summary>
    /// Checks layer 0 only. A tag counts on the current state, or on the next state while a
    /// transition is running, so entering a dodge registers before the transition completes.
    /// </summary>
    internal static bool AnimationHasTag(Animator animator, int tag) => animator.GetCurrentAnimatorStateInfo(0).tagHash == tag || animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).tagHash == tag;
}
