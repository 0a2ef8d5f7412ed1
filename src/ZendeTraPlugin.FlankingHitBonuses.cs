/*
 * Builds and positions an arrow-charge bar next to the crosshair, records each player's latest
 * skill roll, and works out the conditional damage bonuses for a hit. The charge bar is a copy of
 * the game's sneak bar made by EnsureArrowChargeBar. UpdateArrowChargeBar then fills and places it
 * using the static ArrowCharge* fields that the build step measured. RecordSkillRoll writes the
 * LastSkillRoll* fields, and AttackModifyDamagePrefix reads them to attach a roll to a hit. For
 * bonuses, AddBonusSection fills a HitMetadataRecord with the offered bonus flags and multipliers,
 * with TryGetOutgoingFlank supplying the flank values. ApplyOwnerHitBonuses later checks each
 * bonus against the victim's state, picks which ones apply and changes the HitData.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin

    {

        /// <summary>
        /// The bar is hidden unless five things hold: it is requested, the active crosshair is
        /// visible, the draw is above zero, the crosshair centre resolves, and a bar exists under
        /// that parent. Otherwise the fill width follows the draw fraction, and the bar is placed
        /// between the crosshair and the stamina row.
        /// </summary>
        private static void UpdateArrowChargeBar(Hud hud, bool custom, bool show)
        {
            var nativeCrosshair = hud != null ? hud.m_crosshair : null;
            // A custom crosshair counts as visible when its Image is active. The native one must
            // be enabled, active in the hierarchy, and on a visible HUD that the user has not
            // hidden.
            var visible = custom
                ? CustomCrosshair.Image != null && CustomCrosshair.Image.gameObject.activeSelf
                : nativeCrosshair != null && nativeCrosshair.enabled
                    && nativeCrosshair.gameObject.activeInHierarchy
                    && hud.IsVisible() && !Hud.IsUserHidden();
            // TryGetCrosshairCentre must run first because it supplies the parent.
            // EnsureArrowChargeBar rebuilds the bar whenever that parent differs from the current
            // one.
            if (!show || !visible || ArrowChargeDraw <= 0f || nativeCrosshair == null
                || !TryGetCrosshairCentre(nativeCrosshair, out RectTransform parent, out var centre)
                || !EnsureArrowChargeBar(hud, parent))
            {
                HideArrowChargeBar();
                return;
            }

            var fraction = Mathf.Clamp01(ArrowChargeDraw);
            // The fill is resized only when the fraction changes. The build step sets
            // ArrowChargeFilled to -1, which lies outside 0..1, so the first update after a
            // rebuild always resizes. For example, a draw of 0.5 with a fill width of 200 gives a
            // width of 100.
            if (fraction != ArrowChargeFilled)
            {
                ArrowChargeFilled = fraction;
                ArrowChargeFill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ArrowChargeFillWidth * fraction);
            }

            // By default the bar keeps the sneak bar's offset from the crosshair, captured when
            // the bar was copied.
            var y = centre.y + ArrowChargeOffset.y;
            var staminaRow = hud.m_staminaBar2Root;
            if (staminaRow != null)
            {
                // The top edge of the stamina row is carried through world space into the parent's
                // local space, so it can be compared with the crosshair centre.
                var rowTop = parent.InverseTransformPoint(staminaRow.TransformPoint(new Vector3(0f, staminaRow.rect.yMax, 0f))).y;
                // The bar's visual middle sits halfway between the crosshair centre and the
                // stamina row. For example, a centre at 0, a row top at -200 and a middle offset
                // of 5 give y = -100 - 5 = -105.
                y = (centre.y + rowTop) * 0.5f - ArrowChargeMiddle;
            }

            // This is half the crosshair's height plus a 4-unit gap. The native crosshair uses its
            // rect height times the absolute vertical scale, while the custom one uses its
            // sizeDelta.
            var crosshairHeight = (custom ? CustomCrosshair.Image.rectTransform.sizeDelta.y * 0.5f : nativeCrosshair.rectTransform.rect.height * 0.5f * Mathf.Abs(nativeCrosshair.rectTransform.localScale.y)) + 4f;
            // Mathf.Min caps y so the bar's top edge stays below the crosshair. For example, a
            // centre at 0, a crosshair height of 20 and an ArrowChargeTop of 8 cap y at -28.
            ArrowChargeBar.anchoredPosition = new Vector2(centre.x + ArrowChargeOffset.x, Mathf.Min(y, centre.y - crosshairHeight - ArrowChargeTop));
            if (!ArrowChargeBar.gameObject.activeSelf)
            {
                ArrowChargeBar.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// If the existing bar is still under the same parent, it is reused. Otherwise the bar is
        /// destroyed and rebuilt. The method returns false when the sneak bar, its fill, its
        /// RectTransform root or the crosshair is missing, and UpdateArrowChargeBar then hides the
        /// bar.
        /// </summary>
        private static bool EnsureArrowChargeBar(Hud hud, RectTransform parent)
        {
            if (ArrowChargeBar != null && ArrowChargeFill != null && ArrowChargeBar.parent == parent)
            {
                return true;
            }

            // The old copy is destroyed first so that a copy under a previous parent does not
            // linger. On a later false return the fields stay null, so nothing stale is shown.
            DisposeArrowChargeBar();
            var vanilla = hud.m_stealthBar;
            var vanillaBar = vanilla != null ? vanilla.m_bar : null;
            if (vanilla == null || vanillaBar == null || !(vanilla.transform is RectTransform vanillaRoot) || hud.m_crosshair == null)
            {
                return false;
            }

            // This records the fill's sibling indices from the fill up to the sneak-bar root, leaf
            // first. If the walk reaches null before the root, the fill is not under the root and
            // the build stops.
            var path = new List<int>();
            for (var node = (Transform)vanillaBar; node != vanillaRoot; node = node.parent)
            {
                if (node == null)
                {
                    return false;
                }

                path.Add(node.GetSiblingIndex());
            }

            // Clone Valheim's sneak bar, find its fill again by sibling path and
            // keep only the UI components of the copy.
            var copyRoot = (GameObject)UnityEngine.Object.Instantiate(vanilla.gameObject, parent, false);
            // The copy stays inactive until UpdateArrowChargeBar has positioned it.
            copyRoot.SetActive(false);
            copyRoot.name = "GCO Arrow Charge Bar";
            var rootCopy = (RectTransform)copyRoot.transform;
            var barCopy = (Transform)rootCopy;
            // The path is walked backwards from the copy's root to reach the matching fill. For
            // example, a path of [2,0] takes GetChild(0) and then GetChild(2).
            for (var i = path.Count - 1; i >= 0; i--)
            {
                barCopy = barCopy.GetChild(path[i]);
            }

            var barRect = (RectTransform)barCopy;
            // DestroyImmediate removes the non-UI scripts at once, before the rest of the setup
            // runs. Components deriving from UIBehaviour, such as graphics and layout components,
            // are kept.
            foreach (var behaviour in copyRoot.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && !(behaviour is UIBehaviour))
                {
                    UnityEngine.Object.DestroyImmediate(behaviour);
                }
            }

            // Centre the copy on the parent's pivot at the vanilla size, without rotation.
            rootCopy.anchorMin = rootCopy.anchorMax = parent.pivot;
            rootCopy.sizeDelta = vanillaRoot.rect.size;
            rootCopy.localRotation = Quaternion.identity;

            // Match the vanilla bar's world scale under the new parent.
            var vanillaScale = vanilla.transform.lossyScale;
            var parentScale = parent.lossyScale;
            // A zero parent scale falls back to 1 to avoid dividing by zero. For example, a
            // vanilla world scale of 2 under a parent scale of 0.5 gives a local scale of 4.
            rootCopy.localScale = new Vector3(
                parentScale.x != 0f ? vanillaScale.x / parentScale.x : 1f,
                parentScale.y != 0f ? vanillaScale.y / parentScale.y : 1f,
                1f);
            // This is the sneak bar's position relative to the crosshair, in parent space.
            // UpdateArrowChargeBar adds it to the crosshair centre when there is no stamina row.
            ArrowChargeOffset = (Vector2)(parent.InverseTransformPoint(vanilla.transform.position) - parent.InverseTransformPoint(hud.m_crosshair.transform.position));

            // Use GuiBar's full width when it can be read, else the fill's current width.
            if (!GuiBarWidthLookedUp)
            {
                // The field accessor is looked up only once. A failed lookup is cached as null, so
                // later builds go straight to the fill's own width.
                GuiBarWidthLookedUp = true;
                try { GuiBarWidthRef = AccessTools.FieldRefAccess<GuiBar, float>("m_width"); }
                catch (Exception) { GuiBarWidthRef = null; }
            }
            var fullWidth = GuiBarWidthRef != null ? GuiBarWidthRef(vanilla) : 0f;
            // A zero or negative GuiBar width falls back to the fill's current sizeDelta width.
            ArrowChargeFillWidth = fullWidth > 0f ? fullWidth : vanillaBar.sizeDelta.x;
            // The fill starts at full width, and UpdateArrowChargeBar then scales it down to the
            // draw fraction.
            barRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, ArrowChargeFillWidth);

            // Disable graphics that don't cover the fill and measure the vertical
            // extent of the ones that remain.
            var barCentre = barRect.TransformPoint(barRect.rect.center);
            var corners = new Vector3[4];
            var top = float.NegativeInfinity;
            var bottom = float.PositiveInfinity;
            var kept = 0;
            var dropped = 0;
            foreach (var graphic in copyRoot.GetComponentsInChildren<Graphic>(true))
            {
                // Raycasts are turned off so the copy never intercepts pointer input.
                graphic.raycastTarget = false;
                var graphicRect = graphic.rectTransform;
                // A graphic is kept when it sits inside the fill's hierarchy, or when its rect
                // covers the fill's centre, like a frame or background behind it.
                if (!graphicRect.IsChildOf(barRect) && !graphicRect.rect.Contains(graphicRect.InverseTransformPoint(barCentre)))
                {
                    graphic.enabled = false;
                    dropped++;
                    continue;
                }

                kept++;
                graphicRect.GetWorldCorners(corners);
                for (var i = 0; i < corners.Length; i++)
                {
                    // Corners are measured in the root's local space, so top and bottom are
                    // heights relative to the root's pivot.
                    var y = rootCopy.InverseTransformPoint(corners[i]).y;
                    top = Mathf.Max(top, y);
                    bottom = Mathf.Min(bottom, y);
                }
            }

            // When no graphic was kept, top is still negative infinity. The extents then fall back
            // to the root rect around its pivot; for example, a height of 10 with a pivot of 0.5
            // gives a top of 5 and a bottom of -5.
            if (float.IsNegativeInfinity(top))
            {
                top = (1f - rootCopy.pivot.y) * rootCopy.rect.height;
                bottom = -rootCopy.pivot.y * rootCopy.rect.height;
            }

            // Convert the measured extents using the copied root scale.
            ArrowChargeTop = top * rootCopy.localScale.y;
            // For example, a top of 6, a bottom of -2 and a scale of 2 give an ArrowChargeTop of
            // 12 and an ArrowChargeMiddle of 2. UpdateArrowChargeBar uses these to clear the
            // crosshair and to centre the bar.
            ArrowChargeMiddle = (top + bottom) * 0.5f * rootCopy.localScale.y;
            ArrowChargeBar = rootCopy;
            ArrowChargeFill = barRect;
            ArrowChargeFilled = -1f;
            if (IsDebugLogChannelEnabled(CrosshairSection))
            {
                WriteDebugEvent(CrosshairSection, string.Format("Arrow charge bar copied from Valheim's sneak bar: {0} image(s) kept, {1} dropped, fill width {2:0.#}, offset {3:0.#},{4:0.#}.", kept, dropped, ArrowChargeFillWidth, ArrowChargeOffset.x, ArrowChargeOffset.y));
            }

            return true;
        }

        /// <summary>
        /// The bar is only deactivated, not destroyed, so it can reappear without being rebuilt.
        /// </summary>
        private static void HideArrowChargeBar()
        {
            if (ArrowChargeBar != null && ArrowChargeBar.gameObject.activeSelf)
            {
                ArrowChargeBar.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Unity's Destroy takes effect later in the frame, but the fields are cleared at once.
        /// This makes EnsureArrowChargeBar see no bar and build a fresh one.
        /// </summary>
        private static void DisposeArrowChargeBar()
        {
            if (ArrowChargeBar != null)
            {
                UnityEngine.Object.Destroy(ArrowChargeBar.gameObject);
            }
            ArrowChargeFill = null;
            ArrowChargeBar = null;
        }

        /// <summary>
        /// The two crosshairs hidden by lock-on are restored to their saved enabled states, and the
        /// custom crosshair and the bar are disposed. The draw, spread radius and flags are reset
        /// so the next activation starts from scratch.
        /// </summary>
        private static void ShutdownCustomCrosshair()
        {
            RestoreLockOnCrosshair(ref LockOnHiddenCrosshair, LockOnCrosshairWasEnabled);
            RestoreLockOnCrosshair(ref LockOnHiddenBowCrosshair, LockOnBowCrosshairWasEnabled);
            CustomCrosshair.Dispose();
            DisposeArrowChargeBar();
            ArrowChargeDraw = 0f;
            RangedSpreadLocalRadius = -1f;
            LoadedRangedRing = false;
            CustomCrosshairWasActive = false;
        }

        /// <summary>
        /// For a dual-wield hand skill, the hit's damage is scaled by the per-hand factor and its
        /// skill level is taken from that hand skill. After that, any earlier roll attached to this
        /// HitData is cleared, and the latest roll may be attached.
        /// </summary>
        public static void AttackModifyDamagePrefix(Attack __instance, HitData hitData, float damageFactor)
        {
            if (hitData == null) { return; }
            var context = ActiveSdwSkillContext;
            if (context.TryGetDamageSkill(__instance, out var skill))
            {
                hitData.m_damage.Modify(GcoDualWieldDamageFactor);
                hitData.m_skillLevel = context.Player.GetSkillLevel(skill);
                if (ShouldLogDebug("DualWield", "hand-damage", 0.5f))
                {
                    WriteDebugEvent("DualWield", $"Hand skill={skill}, skillLevel={hitData.m_skillLevel}, perHandFactor={GcoDualWieldDamageFactor}, nativeDamageFactor={damageFactor}.");
                }
            }
            // Each hit starts without a stored roll; the last recorded roll is
            // attached only when it belongs to this attack's character.
            try
            {
                HitSkillRolls.Remove(hitData);
                var victim = AttackCharacterRef(__instance);
                var victimId = victim != null ? victim.GetInstanceID() : 0;
                // The roll must come from the same character, with a non-zero instance id, and be
                // positive and finite. Offhand rolls recorded as NaN fail the > 0 test, because
                // every comparison with NaN is false.
                if (victimId != 0 && victimId == LastSkillRollCharacterId && LastSkillRoll > 0f
                    && !float.IsInfinity(LastSkillRoll)
                    && TryGetPlayerCombatant(victim, out var stateCandidate))
                {
                    // A roll is stored only when the skill has a positive maximum. It is keyed by
                    // the HitData and carries the character id.
                    var maximum = GetCombatSkillMaximum(stateCandidate, LastSkillRollSkill);
                    if (maximum > 0f)
                    {
                        HitSkillRolls.Add(hitData, new SkillRollState(LastSkillRoll, maximum, victimId));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// When always-max-damage is on, the random skill factor is replaced by the skill's
        /// maximum. This happens only for player combatants using a non-offhand skill, with a
        /// weapon that is not ignored and has the damage feature enabled. An exception leaves the
        /// original factor in place.
        /// </summary>
        public static void CharacterGetRandomSkillFactorPostfix(Character __instance, Skills.SkillType skill, ref float __result)
        {
            if (!WeaponModifiersActive || AlwaysDoMaxDamage == null || !AlwaysDoMaxDamage.Value
                || !TryGetPlayerCombatant(__instance, out Character player)
                || IsSdwOffhandSkill(skill))
            {
                return;
            }

            var weapon = GetCurrentWeapon(player);
            if (IsWeaponIgnored(GetWeaponProfileAttackItem(weapon, player)))
            {
                return;
            }

            if (!IsWeaponFeatureEnabled(ResolveActiveAttackCategory(player, weapon), ModFeature.Damage))
            {
                return;
            }

            try
            {
                __result = GetCombatSkillMaximum(player, skill);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Priority.Last makes this postfix run after the other postfixes, so it records the final
        /// factor, including any replaced by CharacterGetRandomSkillFactorPostfix.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void PlayerGetRandomSkillFactorRecordPostfix(Player __instance, Skills.SkillType skill, float __result)
        {
            // Dual wield's offhand rolls are recorded as NaN so no later hit picks them up.
            RecordSkillRoll(__instance, IsSdwOffhandSkill(skill) ? float.NaN : __result, skill);
        }

        /// <summary>
        /// Records the factor, character and skill of the latest player roll,
        /// overwriting any unconsumed value.
        /// </summary>
        private static void RecordSkillRoll(Character character, float roll, Skills.SkillType skill)
        {
            // A null character records id 0, which AttackModifyDamagePrefix never matches. The
            // sequence counter advances on every record, NaN ones included.
            LastSkillRollCharacterId = character != null ? character.GetInstanceID() : 0;
            LastSkillRoll = roll;
            LastSkillRollSkill = skill;
            SkillRollSequence++;
        }

        /// <summary>
        /// The out values start neutral (multiplier 1, rear sector 0, stagger 1, no ding), so every
        /// false return carries no bonus. The method returns true only when the damage or stagger
        /// factor differs from 1.
        /// </summary>
        private static bool TryGetOutgoingFlank(Character player, HitData hit, bool pvp, out float multiplier, out float rearSector, out float stagger, out bool ding)
        {
            multiplier = 1f;
            stagger = 1f;
            rearSector = 0f;
            ding = false;
            if (EnableFlankingDamage == null || !EnableFlankingDamage.Value)
            {
                return false;
            }

            var weapon = GetCurrentWeapon(player);
            // Bomb-style throwables never get a facing-based flank bonus.
            var throwableClassification = TryGetOriginatingAttackInstance(player, out var originatingAttack);
            // The throwable test runs only when the originating attack could be found.
            if (throwableClassification && IsThrowableAttack(originatingAttack, weapon))
            {
                if (Debug(DebugAttackLifecycle) && TryBeginDebugLog($"flank-throwable-rejected:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
                {
                    Log.LogInfo("Flank bonus rejected for bomb-style throwable damage from " + SafeName(player) + "; projectile and lingering AOE damage do not use facing-based flank bonuses.");
                }
                return false;
            }
            var category = ResolveActiveAttackCategory(player, weapon);
            // Sledges never flank. Because && binds tighter than ||, a PvP hit also needs the
            // category's PvP feature.
            if (category == WeaponCategory.Sledge || !IsWeaponFeatureEnabled(category, ModFeature.Flanking) || pvp && !IsWeaponFeatureEnabled(category, ModFeature.Pvp))
            {
                return false;
            }

            var role = GetCurrentAttackRole(player, category);
            // Roll attacks are judged with the Primary1 configuration.
            if (IsRollAttackActive(player, category))
            {
                role = AttackRole.Primary1;
            }
            if (!GetConfiguredFlankingDamageEnabled(category, role))
            {
                return false;
            }

            var global = pvp
                ? GlobalPvpBackstabDamageMultiplier != null ? Mathf.Clamp(GlobalPvpBackstabDamageMultiplier.Value, 0f, 20f) : 1f
                : GlobalBackstabDamageMultiplier != null ? Mathf.Clamp(GlobalBackstabDamageMultiplier.Value, 0f, 20f) : 1f;
            // The global factor is clamped to 0..20, or 1 without config, and the product is
            // clamped to 0..100. For example, a global of 2 and a category value of 1.5 give 3.
            multiplier = Mathf.Clamp(global * GetConfiguredFlankingDamageMultiplier(category, role, pvp), 0f, 100f);
            // The rear arc is clamped to 0..360 degrees and defaults to 90.
            rearSector = pvp
                ? FlankingPvpRearAngleDegrees != null ? Mathf.Clamp(FlankingPvpRearAngleDegrees.Value, 0f, 360f) : 90f
                : FlankingPveRearAngleDegrees != null ? Mathf.Clamp(FlankingPveRearAngleDegrees.Value, 0f, 360f) : 90f;
            // Only the global stagger factor is clamped; the category factor multiplies it
            // unclamped.
            stagger = (GlobalFlankStaggerMultiplier != null ? Mathf.Clamp(GlobalFlankStaggerMultiplier.Value, 0f, 20f) : 1f)
                * GetConfiguredFlankingStaggerMultiplier(category);
            ding = SuccessfulFlankDing != null && SuccessfulFlankDing.Value && GetConfiguredFlankingDingEnabled(category, role);
            if (ShouldLogDebug("Flanking", "values-sent", 0.25f))
            {
                WriteDebugEvent("Flanking", string.Format("Flank values sent for {0} using {1}/{2}: pvp={3}, damage={4}, rearSector={5}, stagger={6}, ding={7}.", SafeName(player), category, role, pvp, multiplier.ToString(CultureInfo.InvariantCulture), rearSector.ToString(CultureInfo.InvariantCulture), stagger.ToString(CultureInfo.InvariantCulture), ding));
            }

            // For example, a multiplier of 1 with a stagger of 1.2 still returns true, so the
            // flank is offered for its stagger alone.
            return !Mathf.Approximately(multiplier, 1f) || !Mathf.Approximately(stagger, 1f);
        }

        private static bool IsFlankingHit(Character victim, Character attacker, HitData hit, float rearSector)
        {
            // A lag pose, when available, decides the hit; a pose taken from a
            // snapshot never counts as a flank.
            if (TryGetLagFlankPose(victim, out var lagCenter, out var lagForward, out var usedSnapshot))
            {
                return !usedSnapshot && IsFlankingFromPose(lagCenter, lagForward, attacker, hit, rearSector);
            }

            // An arc of zero or less never flanks, and one of at least 359.9 degrees always does.
            // Both checks come before any transform is read.
            if (rearSector <= 0f)
            {
                return false;
            }

            if (rearSector >= 359.9f)
            {
                return true;
            }

            Vector3 victimCenter;
            try
            {
                // The centre point is preferred; if reading it throws, the transform position is
                // used instead.
                victimCenter = victim.GetCenterPoint();
            }
            catch
            {
                victimCenter = victim.transform.position;
            }

            return IsFlankingFromPose(victimCenter, victim.transform.forward, attacker, hit, rearSector);
        }

        /// <summary>
        /// Applies the projected rear-arc comparison to an explicit pose rather than
        /// reading the live victim's <see cref="Component.transform"/>. A hit point at
        /// the victim's centre falls back to the attacker's position, and a degenerate
        /// direction is always a reject.
        /// </summary>
        private static bool IsFlankingFromPose(Vector3 victimCenter, Vector3 victimForward, Character attacker, HitData hit, float rearSector)
        {
            if (rearSector <= 0f)
            {
                return false;
            }

            if (rearSector >= 359.9f)
            {
                return true;
            }

            // Both vectors are flattened onto the horizontal plane, so height differences do not
            // change the angle.
            Vector3 attackVector = Vector3.ProjectOnPlane(hit.m_point - victimCenter, Vector3.up);
            // When the hit point lies within 0.01 units of the centre (a squared distance below
            // 0.0001), the attacker's position gives the direction instead.
            if (attackVector.sqrMagnitude < 0.0001f && attacker != null)
            {
                attackVector = Vector3.ProjectOnPlane(attacker.transform.position - victimCenter, Vector3.up);
            }

            Vector3 forward = Vector3.ProjectOnPlane(victimForward, Vector3.up);
            if (attackVector.sqrMagnitude < 0.0001f || forward.sqrMagnitude < 0.0001f)
            {
                return false;
            }

            attackVector.Normalize();
            forward.Normalize();
            Vector3 rear = -forward;
            // The hit flanks when its direction lies within half the arc of straight behind. A
            // 90-degree arc gives a threshold of cos 45° ≈ 0.707: a hit straight behind (dot 1)
            // passes, and one 60 degrees off the rear (dot 0.5) fails. A 180-degree arc gives 0,
            // which accepts the whole rear half.
            float threshold = Mathf.Cos((rearSector * 0.5f) * Mathf.Deg2Rad);
            return Vector3.Dot(attackVector, rear) >= threshold;
        }

        /// <summary>
        /// The bonuses offered in the record's Bonus section are checked against the victim's
        /// current state. Eligible non-neutral ones go to SelectDamageBonuses, whose returned mask
        /// decides which take effect on the hit. The method also writes FlankEligible and the
        /// planned ding flags back to the record.
        /// </summary>
        private static void ApplyOwnerHitBonuses(Character victim, Character attacker, HitData hit, HitMetadataRecord record, bool pvpLike)
        {
            if (attacker == null || attacker == victim || !record.Has(HitSections.Bonus)) { return; }
            // A non-player attacker hitting a vanilla viking gets no bonuses at all.
            if (!UsesPlayerCombatRules(attacker) && IsVanillaViking(victim)) { return; }

            HitBonuses sent = record.Bonuses;
            var tamed = false;
            if (!pvpLike && (sent & (HitBonuses.Execution | HitBonuses.Flank)) != 0)
            {
                // Tamed status is queried only outside PvP and only when execution or flank was
                // offered. If the query throws, the victim counts as untamed.
                try { tamed = victim.IsTamed(); } catch { }
            }
            // Staggered is always false for PvP-like hits, so execution and its ding check never
            // pass there.
            var staggered = victim.IsStaggering() && !pvpLike;
            var executionEligible = (sent & HitBonuses.Execution) != 0 && staggered && !tamed;
            // Outside PvP the victim must be untamed. The flank must also not be suppressed for a
            // staggered PvP target, and the hit must fall inside the rear arc sent with the
            // record.
            var flankEligible = (sent & HitBonuses.Flank) != 0
                && (pvpLike || !tamed)
                && !SuppressFlankOnStaggeredPvpTarget(victim, attacker)
                && IsFlankingHit(victim, attacker, hit, record.FlankRearSector);
            record.FlankEligible = flankEligible;
            var counterVulnerable = false;
            if ((sent & HitBonuses.Counter) != 0)
            {
                counterVulnerable = TryGetCounterVulnerable(victim, out var counterDiagnostic);
                if (!counterVulnerable)
                {
                    DebugCounterDamageReject(attacker, victim, counterDiagnostic);
                }
            }
            // The vanilla backstab bonus is clamped to 1..100. Without sneak eligibility it is
            // treated as a neutral 1.
            var rawBackstab = record.SneakEligible
                ? Mathf.Clamp(hit.m_backstabBonus, 1f, 100f)
                : 1f;
            // Only bonuses whose multiplier is not about 1 compete, so neutral values never block
            // a real bonus.
            var eligible = HitStacking.None;
            if (record.SneakEligible && !Mathf.Approximately(rawBackstab, 1f)) eligible |= HitStacking.Sneak;
            if (executionEligible && !Mathf.Approximately(record.Execution, 1f)) eligible |= HitStacking.Execution;
            if (flankEligible && !Mathf.Approximately(record.Flank, 1f)) eligible |= HitStacking.Flank;
            if (counterVulnerable && !Mathf.Approximately(record.Counter, 1f)) eligible |= HitStacking.Counter;

            HitStacking applied = SelectDamageBonuses(eligible, record.Stackable, rawBackstab,
                record.Execution, record.Flank, record.Counter);
            if (ShouldLogDebug("Sneak", "bonus-arbitration", 0.5f))
            {
                WriteDebugEvent("Sneak", string.Format(
                    "Bonuses for {0} -> {1}: sneak={2}, execution={3}, flank={4}, counter={5}; unaware={6}, staggered={7}, flanked={8}, counterVulnerable={9}; sent={10}, stackable={11}, applied={12}.",
                    SafeName(attacker), SafeName(victim), rawBackstab,
                    record.Execution, record.Flank, record.Counter,
                    record.Unaware, executionEligible, flankEligible, counterVulnerable,
                    sent, record.Stackable, applied));
            }

            // Drop vanilla's sneak bonus when it was not selected.
            if (record.SneakEligible && (applied & HitStacking.Sneak) == 0)
            {
                // Setting the backstab bonus to 1 removes vanilla's sneak multiplier from this
                // hit.
                hit.m_backstabBonus = 1f;
            }

            if (executionEligible)
            {
                var executionApplied = (applied & HitStacking.Execution) != 0 ? record.Execution : 1f;
                // Apply half of the multiplier, or all of it when the talent tree
                // replaces the staggered multiplier.
                var executionPost = TalentTreeReplacesStaggeredMultiplier
                    ? executionApplied
                    : executionApplied / 2f;
                // For example, an execution value of 3 without the talent-tree replacement applies
                // 1.5. An unselected execution gives 1 and is skipped.
                if (!Mathf.Approximately(executionPost, 1f))
                {
                    hit.ApplyModifier(executionPost);
                }
                if (IsDebugLogChannelEnabled("Execution")
                    && TryBeginDebugLog($"staggered-enemy-damage:{victim.GetInstanceID()}:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
                {
                    Log.LogInfo(string.Format("Damage-to-staggered-enemy result set for {0} -> {1}: sent={2}, applied={3}, final={4}, preVanillaScale={5}, talentTreeOnTop={6}.", SafeName(attacker), SafeName(victim), record.Execution.ToString(CultureInfo.InvariantCulture), (applied & HitStacking.Execution) != 0, executionApplied.ToString(CultureInfo.InvariantCulture), executionPost.ToString(CultureInfo.InvariantCulture), TalentTreeReplacesStaggeredMultiplier));
                }
            }

            // Flank and counter bonuses apply as one combined factor.
            var combinedBonus = ((applied & HitStacking.Flank) != 0 ? record.Flank : 1f)
                * ((applied & HitStacking.Counter) != 0 ? record.Counter : 1f);
            if (!Mathf.Approximately(combinedBonus, 1f))
            {
                // For example, a flank of 1.5 and a counter of 2, both selected, give 3. When the
                // record has a Curve section, that factor first goes through
                // CompensateDamageCurve.
                hit.m_damage.Modify(record.Has(HitSections.Curve) ? CompensateDamageCurve(combinedBonus, record) : combinedBonus);
                ApplyOwnerRollStaggerBonus(hit, record, combinedBonus);
            }

            if (flankEligible)
            {
                var staggerBefore = hit.m_staggerMultiplier;
                // The flank stagger applies whenever the flank is eligible, even if the flank
                // damage lost the selection. For example, a stagger multiplier of 1 times 1.2
                // becomes 1.2.
                if (!Mathf.Approximately(record.FlankStagger, 1f))
                {
                    hit.m_staggerMultiplier *= record.FlankStagger;
                }
                if (IsDebugLogChannelEnabled("Flanking") && TryBeginDebugLog($"flank-damage:{victim.GetInstanceID()}:{RuntimeHelpers.GetHashCode(hit)}", 0.25f))
                {
                    Log.LogInfo(string.Format("Flank for {0} -> {1}: pvp={2}, rearSector={3}, damage={4}, applied={5}, stagger {6} -> {7}.", SafeName(attacker), SafeName(victim), pvpLike, record.FlankRearSector.ToString(CultureInfo.InvariantCulture), record.Flank.ToString(CultureInfo.InvariantCulture), (applied & HitStacking.Flank) != 0, staggerBefore.ToString(CultureInfo.InvariantCulture), hit.m_staggerMultiplier.ToString(CultureInfo.InvariantCulture)));
                }
            }

            if (counterVulnerable)
            {
                if ((applied & HitStacking.Counter) != 0)
                {
                    if (Debug(DebugCounterDamage))
                    {
                        Log.LogInfo("Applied counter-damage x" + record.Counter.ToString(CultureInfo.InvariantCulture) + ": " + SafeName(attacker) + " -> " + SafeName(victim) + ".");
                    }
                }
                else
                {
                    DebugCounterDamageReject(attacker, victim, "counter-damage path lost the conditional-damage path comparison");
                }
            }

            // The flank ding needs the flank to be eligible, requested and non-neutral, but not
            // selected. The counter ding needs the counter to be selected and requested, with
            // neither sneak nor execution selected, on a victim that is not staggered.
            record.FlankDingPlanned = flankEligible && (sent & HitBonuses.FlankDing) != 0 && !Mathf.Approximately(record.Flank, 1f);
            record.CounterDingPlanned = (applied & HitStacking.Counter) != 0
                && (sent & HitBonuses.CounterDing) != 0
                && (applied & (HitStacking.Sneak | HitStacking.Execution)) == 0
                && !staggered;
        }

        /// <summary>
        /// Each kind's stackability comes from its config entry. A missing entry or an unknown kind
        /// counts as not stackable.
        /// </summary>
        private static bool IsConditionalDamageBonusStackable(DamageBonusKind kind)
        {
            switch (kind)
            {
                case DamageBonusKind.Backstab:
                    return BackstabDamageStackableWithOtherBonuses != null && BackstabDamageStackableWithOtherBonuses.Value;
                case DamageBonusKind.StaggeredEnemy:
                    return StaggeredEnemyDamageStackableWithOtherBonuses != null && StaggeredEnemyDamageStackableWithOtherBonuses.Value;
                case DamageBonusKind.Flanking:
                    return FlankingDamageStackableWithOtherBonuses != null && FlankingDamageStackableWithOtherBonuses.Value;
                case DamageBonusKind.CounterDamage:
                    return CounterDamageStackableWithOtherBonuses != null && CounterDamageStackableWithOtherBonuses.Value;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Sneak, execution (not in PvP) and flank are offered only when the attacker resolves to a
        /// player combatant, while counter can come from any attacker. With no bonus, the record is
        /// left untouched. Otherwise one is rented if needed, and all of its bonus fields are
        /// overwritten.
        /// </summary>
        private static void AddBonusSection(Character victim, Character attacker, HitData hit, bool sneakCandidate, ref HitMetadataRecord outgoing)
        {
            bool pvpLike = UsesPlayerCombatRules(attacker) && IsPvpLikeTarget(victim);
            HitBonuses bonuses = HitBonuses.None;
            float sneakXp = 0f;
            float execution = 1f;
            float flank = 1f;
            float rearSector = 0f;
            float flankStagger = 1f;
            float counter = 1f;

            if (TryGetPlayerCombatant(attacker, out Character playerAttacker))
            {
                if (sneakCandidate)
                {
                    bonuses |= HitBonuses.Sneak;
                    // Sneak XP is computed only when the combatant is a Player; it adds the
                    // SneakXp flag only when positive.
                    sneakXp = playerAttacker is Player ? ComputeOutgoingSneakXp(hit) : 0f;
                    if (sneakXp > 0f) { bonuses |= HitBonuses.SneakXp; }
                }
                if (!pvpLike && TryGetOutgoingExecutionMultiplier(playerAttacker, out execution))
                {
                    bonuses |= HitBonuses.Execution;
                }
                if (TryGetOutgoingFlank(playerAttacker, hit, pvpLike, out flank, out rearSector, out flankStagger, out bool flankDing))
                {
                    bonuses |= flankDing ? HitBonuses.Flank | HitBonuses.FlankDing : HitBonuses.Flank;
                }
            }

            if (TryGetOutgoingCounterMultiplier(victim, attacker, pvpLike, out counter))
            {
                bonuses |= CounterDamageDing != null && CounterDamageDing.Value
                    ? HitBonuses.Counter | HitBonuses.CounterDing
                    : HitBonuses.Counter;
            }

            if (bonuses == HitBonuses.None)
            {
                return;
            }

            // The stackable mask is sent along with the offered bonuses; ApplyOwnerHitBonuses
            // passes it to SelectDamageBonuses.
            HitStacking stackable = HitStacking.None;
            if (IsConditionalDamageBonusStackable(DamageBonusKind.Backstab)) stackable |= HitStacking.Sneak;
            if (IsConditionalDamageBonusStackable(DamageBonusKind.StaggeredEnemy)) stackable |= HitStacking.Execution;
            if (IsConditionalDamageBonusStackable(DamageBonusKind.Flanking)) stackable |= HitStacking.Flank;
            if (IsConditionalDamageBonusStackable(DamageBonusKind.CounterDamage)) stackable |= HitStacking.Counter;

            // The record is rented lazily, and because it is passed by ref the caller receives the
            // new record.
            if (outgoing == null) { outgoing = RentHitMetadata(); }
            outgoing.Sections |= HitSections.Bonus;
            outgoing.Bonuses = bonuses;
            outgoing.Stackable = stackable;
            outgoing.SneakXp = sneakXp;
            outgoing.Execution = execution;
            outgoing.Flank = flank;
            outgoing.FlankRearSector = rearSector;
            outgoing.FlankStagger = flankStagger;
            outgoing.Counter = counter;
            if (ShouldLogDebug("Sneak", "bonuses-sent", 0.5f))
            {
                WriteDebugEvent("Sneak", string.Format("Bonuses sent for {0} -> {1}: {2}; sneak={3}, sneakXp={4}, execution={5}, flank={6}, counter={7}, stackable={8}.", SafeName(attacker), SafeName(victim), bonuses, hit.m_backstabBonus, sneakXp, execution, flank, counter, stackable));
            }
        }
    }
}
