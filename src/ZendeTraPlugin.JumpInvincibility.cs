/*
 * Jump-related combat rules for the plugin's Player hooks. Per-player jump-attack flags record
 * attacks made in the air: they limit further attacks until landing and restart the primary chain
 * after a jump attack. A transpiler can turn block + jump back into a plain jump. Jump
 * invincibility starts on a jump, is published to the player's ZDO and can show perfect-dodge
 * feedback. For lag compensation, a ring-buffer diary samples the local body's pose, and a second
 * record notes silences on the server link. State lives in shared static fields: the recording
 * method sets flags, the landing postfix clears them, and Begin, Publish, End and Clear move the
 * i-frame fields through one jump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Finds the jump-attack limit for this weapon's category. It returns NoRestriction when
        /// the profile context is ignored, the JumpAttacks feature is off for the category, or the
        /// category's config overwrite is off. Otherwise it reads JumpAttackRestrictions, and a
        /// category with no entry also gives NoRestriction.
        /// </summary>
        private static JumpAttackRestrictionMode GetJumpAttackRestriction(Character character, ItemDrop.ItemData weapon)
        {
            using WeaponProfileConfigScope profileScope = EnterWeaponProfileConfigScope(weapon);
            WeaponCategory category = ClassifyWeaponForAttackContext(character, weapon, null);
            if (IsIgnoredWeaponProfileContext()
                || !IsWeaponFeatureEnabled(category, ModFeature.JumpAttacks)
                || !IsSdwConfigOverwriteEnabled(category))
            {
                return JumpAttackRestrictionMode.NoRestriction;
            }

            return JumpAttackRestrictions.TryGetValue(category, out ConfigEntry<JumpAttackRestrictionMode> entry)
                ? entry.Value
                : JumpAttackRestrictionMode.NoRestriction;
        }

        /// <summary>
        /// A player with no entry reads as None, so callers never see a missing key.
        /// </summary>
        private static JumpAttackState GetJumpAttackState(Character player)
        {
            return JumpAttackStates.TryGetValue(player, out JumpAttackState state) ? state : JumpAttackState.None;
        }

        private static void SetJumpAttackState(Character player, JumpAttackState state)
        {
            // Clearing to None removes the entry instead of storing it, so the dictionary only
            // holds players with at least one flag set.
            if (state == JumpAttackState.None)
            {
                JumpAttackStates.Remove(player);
                return;
            }

            JumpAttackStates[player] = state;
        }

        /// <summary>
        /// The allowance counts as spent only when the stored state has AirborneJumpAttack and the
        /// weapon has some restriction other than NoRestriction.
        /// </summary>
        private static bool IsJumpAttackAllowanceSpent(Character player, ItemDrop.ItemData weapon)
        {
            return (GetJumpAttackState(player) & JumpAttackState.AirborneJumpAttack) != JumpAttackState.None
                   && GetJumpAttackRestriction(player, weapon) != JumpAttackRestrictionMode.NoRestriction;
        }

        private static bool ShouldRestartPrimaryAfterJump(Character character)
        {
            return TryGetPlayerCombatant(character, out Character player)
                   && (GetJumpAttackState(player) & JumpAttackState.RestartPrimary) != JumpAttackState.None;
        }

        /// <summary>
        /// Only for a primary attack: when RestartPrimary is set, the chain level is forced to 0
        /// and the caller's previousAttack is cleared through the ref, so the next attack starts
        /// from the first step of the chain.
        /// </summary>
        private static void ResetPrimaryChainAfterJump(Attack attack, Character character, bool secondary,
            ref Attack previousAttack)
        {
            if (secondary || !ShouldRestartPrimaryAfterJump(character))
            {
                return;
            }

            AttackCurrentChainLevelRef(attack) = 0;
            previousAttack = null;
        }

        /// <summary>
        /// Returns true with result forced to false when modifiers are active, the character
        /// resolves to a player, an airborne attack is already recorded and the weapon's mode is
        /// AllowOnlyOneAttack. In every other case it returns false and leaves result untouched.
        /// </summary>
        private static bool BlockAttackUntilLanding(Character character, ItemDrop.ItemData weapon,
            ref bool result)
        {
            if (!WeaponModifiersActive
                || !TryGetPlayerCombatant(character, out Character player)
                || (GetJumpAttackState(player) & JumpAttackState.AirborneAttack) == JumpAttackState.None
                || GetJumpAttackRestriction(player, weapon) != JumpAttackRestrictionMode.AllowOnlyOneAttack)
            {
                return false;
            }

            result = false;
            return true;
        }

        private static void RecordSuccessfulAttackForJumpRestriction(Attack attack, Character character)
        {
            if (!TryGetPlayerCombatant(character, out Character player))
            {
                return;
            }

            // Only abilities started by Jump's native branch restart the primary or spend the one attack.
            JumpAttackState original = GetJumpAttackState(player);
            JumpAttackState next = original;
            bool jumpAttack = HasAttackFlag(attack, AttackRuntimeFlags.Jump);

            // The airborne test: not swimming, and the time since the last ground touch exceeds
            // one fixed step (at least 0.0001) plus a 0.0005 margin. For example, with
            // fixedDeltaTime 0.02 the threshold is 0.0205 s, so an attack started on the first
            // physics step after leaving the ground is not yet airborne.
            if (!PlayerIsSwimming(player)
                && CharacterLastGroundTouchRef(player) > Mathf.Max(0.0001f, Time.fixedDeltaTime) + 0.0005f)
            {
                next |= JumpAttackState.AirborneAttack;
                if (jumpAttack)
                {
                    next |= JumpAttackState.AirborneJumpAttack;
                }
            }

            // A jump attack sets RestartPrimary. Any other attack clears it, unless a secondary
            // attack is still pending for the player, in which case the flag is kept.
            if (jumpAttack)
            {
                next |= JumpAttackState.RestartPrimary;
            }
            else if (!IsPendingSecondaryAttack(player))
            {
                next &= ~JumpAttackState.RestartPrimary;
            }

            // The state is written only on change, and a state that is now empty removes the
            // player's entry through SetJumpAttackState.
            if (next != original)
            {
                SetJumpAttackState(player, next);
            }
        }

        /// <summary>
        /// A last-ground-touch timer of exactly 0 is taken as landed. Then every flag but
        /// RestartPrimary is dropped, so the one-attack limit resets. For example, AirborneAttack |
        /// AirborneJumpAttack | RestartPrimary becomes RestartPrimary alone.
        /// </summary>
        public static void JumpAttackLandingPostfix(Character __instance)
        {
            if (TryGetPlayerCombatant(__instance, out Character player)
                && CharacterLastGroundTouchRef(player) == 0f)
            {
                JumpAttackState original = GetJumpAttackState(player);
                JumpAttackState next = original & JumpAttackState.RestartPrimary;
                if (next != original)
                {
                    SetJumpAttackState(player, next);
                }
            }
        }

        // Local, non-synced: the block+jump dodge roll.

        private void BindJumpBlockRollConfig()
        {
            // Bound with default false, so the block + jump roll stays as the game does it until
            // the player turns this on.
            DisableJumpBlockRoll = BindConfig(JumpAttackSection, "DisableJumpBlockRoll", false,
                "Jump instead of rolling when jump is pressed while blocking. Valheim normally " +
                "turns block + jump into a dodge roll. The dedicated Dodge key and the controller " +
                "dodge button still roll while blocking, and crouch + jump still rolls. Local " +
                "preference: excluded from server sync and weapon YAML; Set to recommended (All) " +
                "and Set to vanilla (All) preserve it. Be a vanilla Viking restores the roll. " +
                "Installation default Off.");
        }

        /// <summary>
        /// The blocking term of the roll test in <c>Player.SetControls</c>. Only the local
        /// player is affected, and the dedicated Dodge key still rolls.
        /// </summary>
        public static bool BlockingForJumpRoll(bool blocking, Player player, bool dodge)
        {
            // Passes blocking through unchanged unless four conditions all hold: the option is on,
            // dodge is false, the player is the local player and ModActive is true. In that case
            // it yields false, so the roll test does not see blocking.
            return blocking && (dodge || !DisableJumpBlockRoll.Value
                || player != Player.m_localPlayer || !ModActive);
        }

        public static IEnumerable<CodeInstruction> PlayerSetControlsJumpBlockRollTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Looks for the first load of Character.m_blocking that is followed directly by a
            // branch. The loop moves past loads of the field that are not followed by a branch.
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo blocking = AccessTools.Field(typeof(Character), "m_blocking");
            // A field that cannot be resolved gives -1, which skips the search and reaches the
            // no-match path.
            int index = blocking == null ? -1
                : code.FindIndex(c => c.LoadsField(blocking, false));
            while (index >= 0 && (index + 1 >= code.Count
                || !code[index + 1].Branches(out _)))
            {
                index = code.FindIndex(index + 1, c => c.LoadsField(blocking, false));
            }

            // When no load matches, the list has not been touched, and it goes to SkipTranspiler
            // with the message.
            if (index < 0)
            {
                return SkipTranspiler(code, "Player.SetControls: the jump-while-blocking test "
                    + "did not match; Disable jump + block roll has no effect.");
            }

            // The blocking load feeds BlockingForJumpRoll(blocking, this, dodge) before the branch.
            code.InsertRange(index + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldarg_S, (byte)12),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(
                    typeof(ZendeTraPlugin), nameof(BlockingForJumpRoll)))
            });
            // The three inserted instructions push the Player and argument 12 after the blocking
            // value, and the call consumes all three. It leaves one bool, so the following branch
            // tests the combined result in place of the raw field.
            return code;
        }

        // Jump i-frames: a dodge roll's invincibility, applied to a jump.

        private static bool DefaultJumpInvincibilityFrames()
        {
            return false;
        }

        private static float DefaultJumpInvincibilitySeconds()
        {
            // 0.25 s default window, also the recommended and vanilla value quoted in the config
            // text.
            return 0.25f;
        }

        private static float DefaultJumpInvincibilityStaminaCost()
        {
            return 0f;
        }

        private void BindJumpInvincibilityConfig()
        {
            // The two numeric entries carry acceptable ranges (0 to 1 s, 0 to 50 stamina).
            // JumpInvincibilityLength and JumpInvincibilityExtraStamina clamp to the same ranges
            // again when they read them.
            JumpInvincibilityFrames = BindConfig(JumpAttackSection, "JumpInvincibilityFrames", DefaultJumpInvincibilityFrames(),
                "Off: a jump never protects you, as in Valheim. On: a jump with a movement " +
                "direction held makes you invincible from the moment it starts, for Jump i-frame " +
                "time: a hit a roll can avoid passes through you, from creatures and players " +
                "alike, and gives no perfect-dodge reward. A jump in place, from water, while " +
                "rooted, as an attack starts or without stamina for Jump i-frame stamina cost " +
                "gets none; a stagger ends it. Follows Enable mod and Be a vanilla Viking. Not " +
                "set by weapon YAML. Server-authoritative when Sync config is On; recommended and " +
                "vanilla Off.");
            JumpInvincibilitySeconds = BindConfig(JumpAttackSection, "JumpInvincibilitySeconds", DefaultJumpInvincibilitySeconds(),
                "How long a jump's invincibility lasts (Jump i-frames), in seconds from the " +
                "jump's start, in game time: hit stop and attack speed do not stretch it, and " +
                "a jump attack keeps it; a stagger ends it sooner. 0 gives none. A roll's " +
                "invincibility lasts about 0.41 s at Dodge animation speed 1. Not set by weapon " +
                "YAML. Server-authoritative when Sync config is On; recommended and vanilla 0.25.",
                new AcceptableValueRange<float>(0f, 1f));
            JumpInvincibilityStaminaCost = BindConfig(JumpAttackSection, "JumpInvincibilityStaminaCost", DefaultJumpInvincibilityStaminaCost(),
                "Extra stamina a jump with invincibility (Jump i-frames) costs, paid once when " +
                "it starts, on top of the jump's cost after equipment, status effects and world " +
                "settings. Without enough stamina for both, the jump still happens, without " +
                "invincibility and without this extra cost. Free while Free jumping out of combat " +
                "makes the jump free. Not set by weapon YAML. Server-authoritative when Sync " +
                "config is On; recommended and vanilla 0.",
                new AcceptableValueRange<float>(0f, 50f));
        }

        /// <summary>
        /// Each condition must hold: hooks installed, the local player only, gameplay enabled, not
        /// a vanilla Viking, the config entry bound and on, and a clamped length above 0. A length
        /// of 0 therefore turns the feature off just as the toggle does.
        /// </summary>
        private static bool JumpInvincibilityInForce(Character character)
        {
            return JumpInvincibilityAvailable
                   && character != null
                   && character == Player.m_localPlayer
                   && GcoGameplayEnabled
                   && !LocalVanillaViking
                   && JumpInvincibilityFrames != null
                   && JumpInvincibilityFrames.Value
                   && JumpInvincibilityLength() > 0f;
        }

        private static float JumpInvincibilityLength()
        {
            // Clamping on every read keeps the window within 0 to 1 s even if the stored value is
            // outside the range.
            return Mathf.Clamp(JumpInvincibilitySeconds.Value, 0f, 1f);
        }

        private static float JumpInvincibilityExtraStamina()
        {
            return Mathf.Clamp(JumpInvincibilityStaminaCost.Value, 0f, 50f);
        }

        /// <summary>
        /// Whether the player has stamina for the jump plus the Jump i-frame stamina cost.
        /// </summary>
        private static bool HaveJumpInvincibilityStamina(Player player)
        {
            // A free out-of-combat jump counts as affordable whatever the extra i-frame cost is.
            if (FreeOutOfCombatJump(player))
            {
                return true;
            }

            // Jump cost after equipment: base minus base times the movement modifier plus base
            // times the jump-stamina modifier. For example, base 10, movement modifier 0.2 and
            // jump modifier 0.1 give 10 - 2 + 1 = 9.
            float use = player.m_jumpStaminaUsage
                        - player.m_jumpStaminaUsage * player.GetEquipmentMovementModifier()
                        + player.m_jumpStaminaUsage * player.GetEquipmentJumpStaminaModifier();
            // Passing use as both the input and the ref output lets status effects adjust it in
            // place. The result is then scaled by the world's move stamina rate and the clamped
            // extra cost is added. With rate 1 and extra 5, a cost of 9 needs 14 stamina.
            player.GetSEMan().ModifyJumpStaminaUsage(use, ref use, true);
            return HaveJumpStamina(player, use * Game.m_moveStaminaRate + JumpInvincibilityExtraStamina());
        }

        /// <summary>
        /// Maps refusal codes 1 to 5 to log text. Any other byte, 0 included, falls to the generic
        /// text.
        /// </summary>
        private static string DescribeJumpIFrameRefusal(byte reason)
        {
            switch (reason)
            {
                case 1: return "no movement direction";
                case 2: return "not enough stamina for the jump and Jump i-frame stamina cost";
                case 3: return "rooted";
                case 4: return "an attack is starting";
                case 5: return "not on the ground";
                default: return "no eligible ground jump";
            }
        }

        /// <param name="player">The jumper.</param>
        private static void BeginJumpInvincibility(Player player)
        {
            // When a different player jumps, the previous player's window is ended and cleared
            // first. That unpublishes its ZDO flag before the fields are overwritten with the new
            // jumper.
            if (_jumpIFramePlayer != null && player != _jumpIFramePlayer)
            {
                EndJumpInvincibility("player changed before jump");
                ClearJumpInvincibility();
            }

            // The extra cost is taken here, once per jump, and only when it is above 0.
            float extra = JumpInvincibilityExtraStamina();
            if (extra > 0f)
            {
                UseJumpStamina(player, extra);
            }

            _jumpIFramePlayer = player;
            _jumpIFrameActive = true;
            _jumpDodgeFeedbackShown = false;
            // The window is measured in fixedTime from the jump's start. A start of 100.0 with a
            // length of 0.25 gives an end of 100.25.
            _jumpIFrameStart = Time.fixedTime;
            _jumpIFrameUntil = _jumpIFrameStart + JumpInvincibilityLength();
            PublishJumpInvincibility(player, true);
            if (ShouldLogDebug("Movement", "jump-iframes", 0.5f))
            {
                WriteDebugEvent("Movement", $"{SafeName(player)}: jump i-frames for " +
                                            $"{_jumpIFrameUntil - _jumpIFrameStart} s (extra stamina {extra}).");
            }
        }

        /// <summary>
        /// Writes the jump's invincibility to the player's ZDO for other clients.
        /// </summary>
        /// <param name="player">The jumping player.</param>
        /// <param name="on">True while the jump with invincibility is active.</param>
        private static void PublishJumpInvincibility(Player player, bool on)
        {
            // Only the owner of the network view writes the ZDO. Otherwise nothing counts as
            // published, so a later end has nothing to retract.
            ZNetView view = CharacterNViewRef(player);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                _jumpIFramePublished = false;
                return;
            }

            ZDO zdo = view.GetZDO();
            bool rollInvincible = JumpDodgeInvincibleCachedRef(player);
            // The shared dodge flag stays true while a roll is invincible, so ending the jump
            // never clears a roll's protection. The jump-feedback key is true only for jump-only
            // invincibility. For example, on = false with a roll active gives dodge flag true and
            // feedback false.
            bool jumpFlag = on || rollInvincible;
            bool feedback = on && !rollInvincible;
            // Each key is written only when its value differs from the stored one.
            if (zdo.GetBool(ZDOVars.s_dodgeinv, false) != jumpFlag)
            {
                zdo.Set(ZDOVars.s_dodgeinv, jumpFlag);
            }

            if (zdo.GetBool(JumpIFramesZdoKey, false) != feedback)
            {
                zdo.Set(JumpIFramesZdoKey, feedback);
            }

            // Remembers whether a live jump flag is out, so EndJumpInvincibility knows there is
            // something to retract.
            _jumpIFramePublished = on;
        }

        /// <summary>
        /// For the local player the answer comes from the i-frame fields: active, the same player,
        /// before the end time, and not also roll-invincible when the hooks are available. For
        /// another player it comes from the feedback key in the ZDO, and only when this client is
        /// not the owner.
        /// </summary>
        private static bool IsJumpOnlyDodge(Player target)
        {
            if (!GcoRunning || target == null)
            {
                return false;
            }

            if (target == Player.m_localPlayer)
            {
                return _jumpIFrameActive
                       && target == _jumpIFramePlayer
                       && Time.fixedTime < _jumpIFrameUntil
                       && (!JumpInvincibilityAvailable || !JumpDodgeInvincibleCachedRef(target));
            }

            ZNetView view = CharacterNViewRef(target);
            return view != null && view.IsValid() && !view.IsOwner()
                   && view.GetZDO().GetBool(JumpIFramesZdoKey, false);
        }

        /// <summary>
        /// The owner shows the effect directly; any other client invokes JumpDodgeFeedbackRpc on
        /// the view instead.
        /// </summary>
        private static void NotifyJumpDodgeFeedback(Player player)
        {
            ZNetView view = CharacterNViewRef(player);
            if (view == null || !view.IsValid())
            {
                return;
            }

            if (view.IsOwner())
            {
                ShowJumpDodgeFeedback(player);
            }
            else
            {
                view.InvokeRPC(JumpDodgeFeedbackRpc);
            }
        }

        private static void ShowJumpDodgeFeedback(Player player)
        {
            // Feedback is shown at most once per jump, since the shown flag is reset only by Begin
            // and Clear. It is refused during a roll or roll invincibility, and when a roll was
            // seen at or after the jump's start. It is still allowed for under 1 s after the
            // window ends, so a hit judged just after the end still shows it.
            if (_jumpDodgeFeedbackShown
                || !JumpInvincibilityInForce(player)
                || player != _jumpIFramePlayer
                || player.IsDead()
                || player.IsTeleporting()
                || JumpInDodgeRef(player)
                || JumpDodgeInvincibleCachedRef(player)
                || _jumpIFrameStart <= _jumpIFrameLastRollSeen
                || (!_jumpIFrameActive && Time.fixedTime - _jumpIFrameEnded >= 1f))
            {
                return;
            }

            ZNetView view = CharacterNViewRef(player);
            // The effect is created only by the owner of the player's view.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            _jumpDodgeFeedbackShown = true;
            // The perfect-dodge effect plays at the player's position, parented to its transform
            // and tied to its ZDOID.
            player.m_perfectDodgeEffects.Create(player.transform.position, Quaternion.identity,
                player.transform, 1f, -1, player.GetZDOID());
        }

        /// <summary>
        /// Share the vanilla dodge reaction with the jump's period of invincibility.
        /// </summary>
        /// <param name="character">The damaged creature or player.</param>
        /// <returns>True when the character is currently dodge-invincible.</returns>
        private static bool IsDodgeInvincibleWithJumpFeedback(Character character)
        {
            // The native answer is returned unchanged, and the feedback is only a side effect of a
            // true result. A player or a Fallen Warrior each take their own feedback path.
            bool invincible = character.IsDodgeInvincible();
            if (invincible && character is Player player)
            {
                ShowJumpDodgeFeedback(player);
            }
            else if (invincible && IsGcoFallenWarrior(character))
            {
                ShowFallenJumpFeedback(character);
            }

            return invincible;
        }

        /// <summary>
        /// Replaces the damage handler's single dodge query with one that also shows the
        /// jump dodge feedback.
        /// </summary>
        /// <param name="instructions">The native damage method's instruction stream.</param>
        /// <returns>The patched instructions if the method shape matches; otherwise the original.</returns>
        public static IEnumerable<CodeInstruction> JumpDodgeFeedbackDamageTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            // Exactly one call to Character.IsDodgeInvincible must be found. If there are none, or
            // more than one, the method is left as it was.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo vanilla = FindMethod(typeof(Character), "IsDodgeInvincible",
                Type.EmptyTypes);
            MethodInfo replacement = FindMethod(typeof(ZendeTraPlugin),
                nameof(IsDodgeInvincibleWithJumpFeedback), new[] { typeof(Character) });
            if (AnyMissing(vanilla, replacement))
            {
                return SkipTranspiler(code, "Jump dodge feedback: native dodge query was not " +
                                            "found; damage handling remains unchanged.");
            }

            int replaced = -1;
            for (int index = 0; index < code.Count; ++index)
            {
                if (!code[index].Calls(vanilla))
                {
                    continue;
                }

                // A second match aborts at once, since it is unclear which query should carry the
                // feedback.
                if (replaced >= 0)
                {
                    return SkipTranspiler(code, "Jump dodge feedback: multiple damage dodge " +
                                                "queries; damage handling remains unchanged.");
                }

                replaced = index;
            }

            if (replaced < 0)
            {
                return SkipTranspiler(code, "Jump dodge feedback: damage dodge query changed; " +
                                            "damage handling remains unchanged.");
            }

            // The opcode is set to Call because the replacement is static. The Character already
            // on the stack for the instance call becomes its single argument, and the bool result
            // fills the same slot.
            code[replaced].opcode = OpCodes.Call;
            code[replaced].operand = replacement;
            return code;
        }

        // End only what is locally live.
        private static void EndJumpInvincibility(string reason)
        {
            // Returns early when nothing is active or published, so a repeated end neither moves
            // _jumpIFrameEnded nor logs again.
            if (!_jumpIFrameActive && !_jumpIFramePublished)
            {
                return;
            }

            _jumpIFrameActive = false;
            // The end time starts the 1 s grace that ShowJumpDodgeFeedback allows after the window
            // closes.
            _jumpIFrameEnded = Time.fixedTime;
            if (_jumpIFramePlayer != null)
            {
                // Unpublishing writes on = false, which keeps the shared dodge flag only if a roll
                // is invincible. Without a recorded player, the published mark is just dropped.
                PublishJumpInvincibility(_jumpIFramePlayer, false);
            }
            else
            {
                _jumpIFramePublished = false;
            }

            if (ShouldLogDebug("Movement", "jump-iframes-end", 0.5f))
            {
                WriteDebugEvent("Movement", SafeName(_jumpIFramePlayer) +
                                            $": jump i-frames end ({reason}).");
            }
        }

        private static void ClearJumpInvincibility()
        {
            _jumpIFramePlayer = null;
            _jumpIFrameActive = false;
            // The -1000 sentinels lie far before any fixedTime. With start and last-roll both at
            // -1000, start <= last roll holds, so feedback is refused until Begin sets a real
            // start. An end time of -1000 makes the 1 s grace already expired.
            _jumpIFrameStart = -1000f;
            _jumpIFrameUntil = 0f;
            _jumpIFrameEnded = -1000f;
            _jumpIFrameLastRollSeen = -1000f;
            _jumpIFramePublished = false;
            _jumpDodgeFeedbackShown = false;
        }

        /// <summary>
        /// The state is ended before it is cleared so the ZDO flag is retracted while the player is
        /// still known. Availability is then turned off, so JumpInvincibilityInForce returns false.
        /// </summary>
        private static void ShutdownJumpInvincibility()
        {
            EndJumpInvincibility("shutdown");
            ClearJumpInvincibility();
            JumpInvincibilityAvailable = false;
        }

        private void PatchJumpInvincibility()
        {
            // Members the jump i-frame patches need.
            if (!TryResolveFeature("Jump i-frames", () =>
                {
                    JumpDodgeInvincibleCachedRef =
                        NativeMemberLookup.FieldRef<Player, bool>("m_dodgeInvincibleCached");
                    JumpInDodgeRef =
                        NativeMemberLookup.FieldRef<Player, bool>("m_inDodge");
                    NativeMemberLookup.Method(typeof(Character), "GetMoveDir", Type.EmptyTypes);
                    NativeMemberLookup.Method(typeof(Player), "RPC_HitWhileDodging",
                        new[] { typeof(long) });
                    NativeMemberLookup.Method(typeof(Player), "OnDeath", Type.EmptyTypes);
                }))
            {
                return;
            }

            // The non-short-circuit & attempts every patch even after one fails. live is true only
            // when all six report success.
            bool live = PatchExactMethod(typeof(Character), "Jump",
                    new[] { typeof(bool) }, "JumpIFramePrefix", null, null,
                    "JumpIFrameFinalizer", typeof(JumpInvincibilityPatches)) &
                PatchExactMethod(typeof(Player), nameof(Player.IsDodgeInvincible),
                    Type.EmptyTypes, null, "IsDodgeInvincibleJumpPostfix", null, null,
                    typeof(JumpInvincibilityPatches)) &
                PatchExactMethod(typeof(Player), "UpdateDodge", new[] { typeof(float) },
                    null, "UpdateDodgeJumpPostfix", null, null,
                    typeof(JumpInvincibilityPatches)) &
                PatchExactMethod(typeof(Player), "RPC_HitWhileDodging",
                    new[] { typeof(long) }, "RpcHitWhileDodgingPrefix", null, null, null,
                    typeof(JumpInvincibilityPatches)) &
                PatchExactMethod(typeof(Character), "RPC_Damage",
                    new[] { typeof(long), typeof(HitData) }, null, null,
                    nameof(JumpDodgeFeedbackDamageTranspiler)) &
                PatchExactMethod(typeof(Player), "OnDeath", Type.EmptyTypes, null, null, null,
                    "DeathJumpFinalizer", typeof(JumpInvincibilityPatches));

            // The assignment inside the condition stores availability and, when it is false,
            // records one warning for the whole feature.
            if (!(JumpInvincibilityAvailable = live))
            {
                RecordNativePatchFailure(
                    "Jump i-frames are off on this game: a hook did not install; jumps are Valheim's.",
                    LogLevel.Warning);
            }
        }

        // Lag compensation: how a hit that reaches the player late is judged.
        // Recommended: Only above ping cap. Vanilla: None.

        private static LagCompensationMode DefaultLagCompensation()
        {
            // Recommended default; the vanilla choice is NoCompensation.
            return LagCompensationMode.OnlyAbovePingCap;
        }

        private ConfigEntry<LagCompensationMode> BindLagCompensationConfig()
        {
            return BindConfig("General", "LagCompensation",
                DefaultLagCompensation(),
                "[Beta] Host or server setting: how a hit that reaches you late is judged. " +
                "NoCompensation: when it arrives, as Valheim does. FullCompensation: against where you were and " +
                "what you were doing when the attacker's game sent it, so a roll, guard, " +
                "parry or step made after that does not count. OnlyAbovePingCap: the same, but " +
                "only while your ping or that hit's delay is above the Client-side ping " +
                "cap, so a fair connection is never judged late and cutting your connection " +
                "gains nothing. Server-authoritative when Sync config is On; recommended " +
                "OnlyAbovePingCap, vanilla NoCompensation.");
        }

        private static LagCompensationMode NormalizeLagCompensationMode(LagCompensationMode mode)
        {
            // Only the two compensating modes pass. Any other value, including an out-of-range
            // cast from an announcement, becomes NoCompensation.
            return mode == LagCompensationMode.FullCompensation
                   || mode == LagCompensationMode.OnlyAbovePingCap
                ? mode
                : LagCompensationMode.NoCompensation;
        }

        private static LagCompensationMode GetLocalLagCompensationMode()
        {
            // Before the config entry is bound, the mode reads as NoCompensation.
            return NormalizeLagCompensationMode(LagCompensation?.Value ?? LagCompensationMode.NoCompensation);
        }

        /// <summary>
        /// The mode the host judges with: the local one without a network, on the server
        /// or while config sync is on, and the one announced by the host otherwise.
        /// </summary>
        private static LagCompensationMode GetLagCompensationHostMode()
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || GcoConfigSyncEnabled)
            {
                return GetLocalLagCompensationMode();
            }

            return LagAnnouncedMode;
        }

        private static LagCompensationMode GetLagCompensationInForce()
        {
            // Without readiness or gameplay enabled, no compensation is in force, whatever the
            // host announced.
            return LagCompensationReady && GcoGameplayEnabled
                ? GetLagCompensationHostMode()
                : LagCompensationMode.NoCompensation;
        }

        private static int GetLagCompensationAnnouncementBits()
        {
            // The mode takes bits 2 and 3 of the announcement. A mode whose value is 2 gives 8,
            // and ReceiveLagCompensationAnnouncement reads (8 >> 2) & 3 = 2 back.
            return (int)GetLocalLagCompensationMode() << 2;
        }

        /// <summary>
        /// A peer reported the lag mode the host is using, through a rules announcement.
        /// </summary>
        private static void ReceiveLagCompensationAnnouncement(int bits)
        {
            // The two-bit mask limits the read value to 0 to 3, and normalisation folds anything
            // that is not a compensating mode into NoCompensation.
            LagAnnouncedMode = NormalizeLagCompensationMode(
                (LagCompensationMode)((bits >> 2) & 3));
        }

        // The local diary: the body's place and pose, sampled over recent frames.

        private static void SampleLagDiary()
        {
            SampleCombatLagDiary(Player.m_localPlayer);
        }

        /// <summary>
        /// Keeps a body's recent combat poses as hit-era evidence.
        /// </summary>
        /// <param name="player">The local hittable body.</param>
        private static void SampleCombatLagDiary(Humanoid player)
        {
            // The diary is a fixed-size ring: LagDiaryNext is the slot to write next and
            // LagDiaryCount the number of valid samples.
            LagSample[] diary = LagDiary;
            if (diary == null)
            {
                return;
            }

            // With compensation off or no body, the diary is emptied and its owner forgotten, so
            // stale poses are never used once it turns back on.
            if (GetLagCompensationInForce() == LagCompensationMode.NoCompensation || player == null)
            {
                if (LagDiaryCount > 0 || LagDiaryPlayer != null)
                {
                    ClearLagDiary();
                }

                LagDiaryPlayer = null;
                return;
            }

            // A different body starts a fresh diary, so one body's poses never judge another.
            if (player != LagDiaryPlayer)
            {
                ClearLagDiary();
                LagDiaryPlayer = player;
            }

            // Dead or teleporting bodies keep no history, since their poses would not match what
            // an attacker saw.
            if (player.IsDead() || player.IsTeleporting())
            {
                if (LagDiaryCount > 0)
                {
                    ClearLagDiary();
                }

                return;
            }

            if (LagFrameCount > 0)
            {
                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // The newest sample is the slot before LagDiaryNext, wrapped. With length 8 and next 0
            // it is slot 7.
            int newest = LagDiaryCount > 0 ? (LagDiaryNext + diary.Length - 1) % diary.Length : -1;
            // Samples are kept at least LagDiarySpacing apart in real time, however often this is
            // called.
            if (newest >= 0 && now - diary[newest].Time < LagDiarySpacing)
            {
                return;
            }

            CapsuleCollider collider = player.GetCollider();
            Transform transform = collider != null ? collider.transform : null;
            // The root is taken from the collider's transform when there is one, otherwise from
            // the player's own transform.
            Vector3 root = transform != null ? transform.position : player.transform.position;

            // A teleport or a load puts the body far from its recent past; its old poses no
            // longer belong to anyone, and would stand in the way of the right one.
            if (newest >= 0 && (root - diary[newest].Root).sqrMagnitude > 20f * 20f)
            {
                ClearLagDiary();
            }

            // The slot is written in place by ref. Once the ring is full, this overwrites the
            // oldest sample.
            ref LagSample sample = ref diary[LagDiaryNext];
            sample.Time = now;
            sample.ColliderOn = collider != null && collider.enabled;
            if (collider != null && transform != null)
            {
                // The capsule is built in world space from the collider's centre, rotation, scale,
                // axis, radius and height.
                ReachBody body = MakeReachBody(transform.TransformPoint(collider.center),
                    transform.rotation, transform.lossyScale, collider.direction, collider.radius,
                    collider.height);
                sample.BodyA = body.A;
                sample.BodyB = body.B;
                sample.BodyRadius = body.Radius;
            }
            else
            {
                // Without a collider, the body collapses to a point at the root with radius 0.
                sample.BodyA = sample.BodyB = root;
                sample.BodyRadius = 0f;
            }

            sample.Root = root;
            sample.Rotation = player.transform.rotation;
            sample.Centre = player.GetCenterPoint();
            sample.DodgeInvincible = player.IsDodgeInvincible();
            sample.Blocking = player.IsBlocking();

            float blockTimer = HumanoidBlockTimerRef(player);
            // The block start is converted to real time as now minus the block timer: at now 50.0
            // with a timer of 0.3 it is 49.7. It is NaN when not blocking or when the timer is
            // negative.
            sample.BlockStart = sample.Blocking && blockTimer >= 0f ? now - blockTimer : double.NaN;
            sample.HyperArmor = TryGetActiveHyperArmor(player, out sample.HaCategory, out sample.HaRole,
                out sample.HaAttack, out sample.HaMode);
            // A sample without hyper armor drops the attack reference, so a previous holder's
            // attack is not kept alive in the ring.
            if (!sample.HyperArmor)
            {
                sample.HaAttack = null;
            }

            sample.CounterVulnerable = TryGetCounterVulnerable(player, out _);

            // The write index wraps, and the count stops at the ring's length.
            LagDiaryNext = (LagDiaryNext + 1) % diary.Length;
            if (LagDiaryCount < diary.Length)
            {
                LagDiaryCount++;
            }
        }

        private static void ClearLagDiary()
        {
            if (LagDiary != null && LagDiaryCount > 0)
            {
                // Slots are zeroed only when something was stored; both indices are reset either
                // way.
                System.Array.Clear(LagDiary, 0, LagDiary.Length);
            }

            LagDiaryCount = LagDiaryNext = 0;
        }

        /// <summary>
        /// The youngest sample taken at or before <paramref name="t"/>. Two samples either
        /// side of the hit equally closely would otherwise judge it by a coin toss; the
        /// older one is the state in force when the hit was sent.
        /// </summary>
        private static bool TryFindLagSampleIndex(double t, out int index)
        {
            index = -1;
            LagSample[] diary = LagDiary;
            int count = LagDiaryCount;
            if (diary == null || count == 0 || double.IsNaN(t))
            {
                return false;
            }

            int capacity = diary.Length;
            // The oldest index is found by stepping back count slots from LagDiaryNext. With
            // capacity 8, next 3 and count 8 it is slot 3.
            int oldest = (LagDiaryNext - count + capacity) % capacity;
            // A time before the oldest sample, or at or after the newest, finds nothing. The
            // search needs a later sample to bracket the hit.
            if (t < diary[oldest].Time || t >= diary[(oldest + count - 1) % capacity].Time)
            {
                return false;
            }

            int lo = 0;
            int hi = count - 1;
            // Invariant: the sample at lo is at or before t and the one at hi is after it. For
            // times 0, 0.1, 0.2, 0.3 and t = 0.25, lo moves to 1 and then 2, and the search stops
            // with the 0.2 sample.
            while (hi - lo > 1)
            {
                int mid = (lo + hi) >> 1;
                if (diary[(oldest + mid) % capacity].Time <= t)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid;
                }
            }

            index = (oldest + lo) % capacity;
            return true;
        }

        // Tracks silences on the link to the server, as evidence of a local stall.

        private static void UpdateLagLinkSilence()
        {
            // The received-package counter of the server's ZRpc shows whether anything arrived
            // since the last call.
            AccessTools.FieldRef<ZRpc, int> received = LagRecvPackagesRef;
            if (received == null)
            {
                return;
            }

            ZNet net = ZNet.instance;
            // A server, or a client without a network or server peer, has no link to watch. Any
            // earlier record is reset once.
            ZRpc rpc = net == null || net.IsServer() ? null : net.GetServerPeer()?.m_rpc;
            if (rpc == null)
            {
                if (LagSilenceRpc != null)
                {
                    ResetLagLinkSilence();
                }

                return;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            int count = received(rpc);
            // A new connection starts a fresh baseline, and no gap is recorded on first sight.
            if (rpc != LagSilenceRpc)
            {
                ResetLagLinkSilence();
                LagSilenceRpc = rpc;
                LagSilenceCount = count;
                LagLastServerReceive = now;
                return;
            }

            // An unchanged count means the silence is still going on. It is measured from
            // LagLastServerReceive when traffic resumes.
            if (count == LagSilenceCount)
            {
                return;
            }

            LagSilenceCount = count;
            // When traffic resumes after at least LagGapRecordSeconds of silence, the gap from the
            // last receive to now goes into the ring. A last receive at 10.0 and traffic at 12.5
            // record a 2.5 s gap.
            if (now - LagLastServerReceive >= LagGapRecordSeconds)
            {
                LagGapStarts[LagGapNext] = LagLastServerReceive;
                LagGapEnds[LagGapNext] = now;
                LagGapNext = (LagGapNext + 1) % LagGapStarts.Length;
                if (LagGapCount < LagGapStarts.Length)
                {
                    LagGapCount++;
                }
            }

            LagLastServerReceive = now;
        }

        private static void ResetLagLinkSilence()
        {
            LagSilenceRpc = null;
            LagSilenceCount = 0;
            LagLastServerReceive = 0d;
            System.Array.Clear(LagGapStarts, 0, LagGapStarts.Length);
            System.Array.Clear(LagGapEnds, 0, LagGapEnds.Length);
            LagGapCount = LagGapNext = 0;
        }

        private static bool HasOwnLinkStallEvidence(double travel)
        {
            if (LagRecvPackagesRef == null || LagSilenceRpc == null)
            {
                return false;
            }

            double now = Time.realtimeSinceStartupAsDouble;
            // A current silence of 2 s or more counts as evidence on its own.
            if (now - LagLastServerReceive >= 2d)
            {
                return true;
            }

            // Only the first LagGapCount slots are scanned. The ring fills from slot 0 and its
            // count stops at the length, so those are exactly the recorded gaps. A gap counts when
            // it lasted 2 s or more and ended within the last travel seconds: at now 100 with
            // travel 1.5, a gap from 96.0 to 98.8 qualifies.
            for (int i = 0; i < LagGapCount; ++i)
            {
                if (LagGapEnds[i] - LagGapStarts[i] >= 2d && LagGapEnds[i] >= now - travel)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
