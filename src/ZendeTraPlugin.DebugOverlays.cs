/*
 * Draws debug bars above the game's health bars, swaps the receiver god-mode check in
 * Character.ApplyDamage, writes throttled debug log lines, and runs the PvP test dummy buttons.
 * Two config toggles feed one static gate, DebugOverlaysWanted. A postfix on EnemyHud.UpdateHuds
 * reads that gate each frame and then walks every character that has a HudData entry. Each entry
 * gets a pooled DebugOverlaySlot, reused by entry reference and stamped with the frame number. A
 * sweep at the end releases any slot not stamped that frame. DebugOverlaySlotsInUse must rise and
 * fall with acquire and release, because the postfix uses it to decide whether released slots
 * still need cleanup.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.UI;
using ConditionalConfigSync;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        // Swaps the single `this.InGodMode()` check in Character.ApplyDamage for the GCO-aware one.
        private static IEnumerable<CodeInstruction> CharacterApplyDamageGcoImmortalityTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            // The instruction stream becomes a list so that the match loop can look one
            // instruction back and the chosen call can be edited in place.
            var code = instructions.ToList();
            // If the parameterless InGodMode cannot be found, the loop condition is false from the
            // start and count stays 0, so the skip path runs.
            var inGodMode = AccessTools.Method(typeof(Character), "InGodMode", Type.EmptyTypes);
            int index = -1;
            int count = 0;

            // The loop starts at 1 because each call is paired with the instruction before it.
            // Only a call directly preceded by ldarg.0, the `this` receiver, counts. index keeps
            // the last match.
            for (var i = 1; inGodMode != null && i < code.Count; i++)
            {
                if (code[i - 1].opcode != OpCodes.Ldarg_0 || !code[i].Calls(inGodMode))
                {
                    continue;
                }

                index = i;
                ++count;
            }

            // With zero matches, or with several (say 2, where either could be the right one), the
            // method is left unchanged and the message is logged.
            if (count != 1)
            {
                return SkipTranspiler(code, $"Character.ApplyDamage: expected one receiver god-mode check, found {count}. GCO debug immortality was not installed for this method layout.");
            }

            // The ldarg.0 stays where it is, so the receiver it pushes becomes the argument of the
            // static replacement. Callvirt becomes Call because the new target is static.
            code[index].opcode = OpCodes.Call;
            code[index].operand = AccessTools.Method(typeof(ZendeTraPlugin), nameof(IsGcoOrNativeGodModeForDamage));
            return code;
        }

        // ---------------------------------------------------------------------
        // Debug overlays: bars above the health bar of every character whose
        // health bar the game shows (its own HudData pool). Two toggles: a
        // stagger bar that fills with the stagger meter and changes tint while
        // the character staggers, and a bar per status meter being built in
        // Build-up meter mode. Only characters the local game runs get bars.
        // ---------------------------------------------------------------------

        private void BindDebugOverlayConfigs()
        {
            // The config key matches the property name here, but for status meters below it does
            // not. Each binding is found by its key string, so renaming a key would stop reading
            // values saved under the old one.
            ShowStaggerBars = BindConfig("Debug", nameof(ShowStaggerBars), false,
                "Draws a thin amber bar right above the health bar of each creature, player and PvP test dummy whose health bar Valheim shows (its name moves up): its stagger meter, which staggers it when full (maximum health times stagger factor; GCO's poise settings scale what each hit adds), brighter while it staggers. Only for characters your game runs (all of them alone, your own test dummies): the game running a character keeps its meter, so other games' characters show none. Display only; the host's setting. Not set by weapon YAML. Server-authoritative when Sync config is On; both rulesets keep it.");
            ShowStatusMeters = BindConfig("Debug", "ShowStatusMeterBars", false,
                "Draws a thin bar above each visible creature, player and PvP test dummy health bar, moving its name up. Shows each status meter being built in Build-up meter mode, in your own meters' colours and icons (roots green, lightning blue, others grey), brighter while the effect runs. Only for characters your game runs (all of them alone, your own test dummies); other games' characters show none. Display only; the host's setting. Not set by weapon YAML. Server-authoritative when Sync config is On; both rulesets keep it.");
            // The gate is computed right after binding, so the first frame sees the saved toggle
            // values without waiting for a change event.
            RefreshDebugOverlaysWanted();
        }

        // The single gate the per-frame pass reads: one bool, and it is false
        // unless a toggle is on, so an ordinary session draws nothing.
        private static void RefreshDebugOverlaysWanted()
        {
            // The null-conditional leaves both flags false if the entries are not bound yet.
            DebugStaggerBarsOn = ShowStaggerBars?.Value == true;
            DebugStatusMetersOn = ShowStatusMeters?.Value == true;
            DebugOverlaysWanted = DebugStaggerBarsOn || DebugStatusMetersOn;
        }

        /// <summary>
        /// Only the two overlay toggles recompute the gate. This is also how the overlays come back
        /// after a draw failure forced DebugOverlaysWanted off. DebugOverlayWarned stays set, so a
        /// second failure logs nothing new.
        /// </summary>
        private static void OnDebugOverlayConfigChanged(ConfigEntryBase changed)
        {
            if (changed == ShowStaggerBars || changed == ShowStatusMeters)
            {
                RefreshDebugOverlaysWanted();
            }
        }

        private void PatchDebugOverlays()
        {
            // HudData is EnemyHud's private inner class, so its fields are resolved by name.
            var hudData = AccessTools.Inner(typeof(EnemyHud), "HudData");
            // If any field fails to resolve, && short-circuits and UpdateHuds is never patched.
            // DebugOverlaysAvailable holds the combined result.
            DebugOverlaysAvailable = TryResolveFeature("Debug overlays", () =>
            {
                // m_huds is read as a non-generic IDictionary keyed by Character, so its indexer
                // can be used without naming the private value type.
                DebugOverlayEntriesRef = NativeMemberLookup.FieldRef<EnemyHud, IDictionary>("m_huds");
                DebugOverlayGuiRef = NativeMemberLookup.FieldRef<GameObject>(hudData, "m_gui");
                DebugOverlayHealthRef = NativeMemberLookup.FieldRef<Component>(hudData, "m_healthSlow");
                DebugOverlayNameRef = NativeMemberLookup.FieldRef<Component>(hudData, "m_name");
                DebugOverlayAlertedRef = NativeMemberLookup.FieldRef<RectTransform>(hudData, "m_alerted");
                DebugOverlayAwareRef = NativeMemberLookup.FieldRef<RectTransform>(hudData, "m_aware");
            }) && PatchExactMethod(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds),
                    new[] { typeof(Player), typeof(Sadle), typeof(float) }, null,
                    nameof(DebugOverlayPostfix));
        }

        // Hot path, runs every frame the HUD does. The first gate is two static
        // reads, so with both toggles off and nothing drawn it costs nothing more;
        // a failure while drawing turns the overlays off rather than breaking the HUD.
        private static void DebugOverlayPostfix(EnemyHud __instance)
        {
            // When the gate is off but slots are still in use, the postfix keeps running for one
            // more pass so that DrawDebugOverlays can release them and restore the marks it moved.
            if (!DebugOverlaysWanted && DebugOverlaySlotsInUse == 0)
            {
                return;
            }

            try
            {
                DrawDebugOverlays(__instance);
            }
            catch (Exception drawError)
            {
                // Forcing the gate off stops drawing on later frames. Once every slot is released
                // the counter reaches zero, and the early return above applies again.
                DebugOverlaysWanted = false;
                if (!DebugOverlayWarned)
                {
                    DebugOverlayWarned = true;
                    Log.LogWarning("Debug overlays: the bars over health bars could not be drawn (" +
                        drawError.GetType().Name + ": " + drawError.Message +
                        "); they stay hidden until a toggle changes.");
                }
                // Cleanup errors are swallowed so that nothing escapes into the game's HUD update.
                try
                {
                    ReleaseAllDebugOverlays();
                }
                catch (Exception)
                {
                }
            }
        }

        private static void DrawDebugOverlays(EnemyHud hud)
        {
            // Nothing wanted or nothing to draw on: every slot is released.
            bool staggerWanted = DebugOverlaysWanted && DebugStaggerBarsOn && ModActive;
            // Meter rows need Build-up meter mode as well as the toggle. Without it only the
            // stagger row can show.
            bool metersWanted = DebugOverlaysWanted && DebugStatusMetersOn && ModActive && StatusMeterModeActive;
            RectTransform root;
            // root is assigned inside the condition, so it is only used after its RectTransform
            // cast succeeded.
            if ((!staggerWanted && !metersWanted) || DebugOverlayEntriesRef == null || hud.m_hudRoot == null ||
                (root = hud.m_hudRoot.transform as RectTransform) == null)
            {
                // Slots are released, not destroyed, so their GameObjects stay in the pool for the
                // next time a toggle turns on.
                ReleaseAllDebugOverlays();
                return;
            }

            // A different HUD orphans the overlays with the old one: rebuild
            // every slot under the new one.
            if (DebugOverlayHud != hud)
            {
                // DestroyDebugOverlays also clears DebugOverlayHud and the in-use count, so the
                // pool starts empty under the new HUD.
                DestroyDebugOverlays();
                DebugOverlayHud = hud;
            }

            var frame = Time.frameCount;
            var now = Time.time;
            var deltaTime = Time.deltaTime;
            // Dictionary's non-generic indexer returns null for a missing key, so characters
            // without a health bar entry come back as null and are skipped below.
            var entries = DebugOverlayEntriesRef(hud);
            var characters = Character.GetAllCharacters();
            var local = Player.m_localPlayer;
            for (var i = 0; i < characters.Count; ++i)
            {
                var character = characters[i];
                // The local player never gets bars.
                if (character == null || character == local)
                {
                    continue;
                }

                var entry = entries[character];
                if (entry == null)
                {
                    continue;
                }

                DrawDebugOverlay(root, character, entry, staggerWanted, metersWanted, now, deltaTime, frame);
            }

            // Every slot untouched this frame is released.
            for (var i = 0; i < DebugOverlaySlots.Length; ++i)
            {
                var slot = DebugOverlaySlots[i];
                if (slot != null && slot.Entry != null && slot.Frame != frame)
                {
                    ReleaseDebugOverlay(slot);
                }
            }
        }

        private static void DrawDebugOverlay(RectTransform root, Character character, object entry,
            bool stagger, bool meters, float now, float deltaTime, int frame)
        {
            // No GUI for this entry: nothing to draw over.
            var gui = DebugOverlayGuiRef(entry);
            // Returning before the frame stamp means an existing slot for this entry is released
            // by the end-of-pass sweep.
            if (gui == null)
            {
                return;
            }

            // Stagger and status meters are kept where the character is run:
            // characters this game does not own show none.
            var owned = character.IsOwner();
            // -1 is the sentinel for "no stagger row". Any value of 0 or more means the row is
            // drawn.
            var showStagger = stagger && owned;
            var staggerFraction = showStagger
                ? StatusMeterHudLayout.StaggerFraction(CharacterStaggerDamageRef(character),
                    character.GetMaxHealth(), character.m_staggerDamageFactor)
                : -1f;
            StatusMeterSet @set = null;
            var immobilized = -1f;
            // Meters are only looked up for owned characters. set stays null when the character
            // has no meter entry, and immobilized stays -1 when no countdown applies.
            if (meters && owned)
            {
                StatusMeters.TryGetValue(character, out @set);
                immobilized = StatusMeterImmobilizedCountdown(character.GetSEMan());
            }

            var slot = DebugOverlaySlotOf(entry);
            if (slot == null)
            {
                // A pool slot is only taken when something would be drawn. Characters with nothing
                // to show use no slot.
                if (staggerFraction < 0f && immobilized < 0f && !AnyStatusMeterShows(@set, character, now))
                {
                    return;
                }

                // Acquire returns null if the health bar is not a RectTransform, if the computed
                // scale is not positive, or if every slot is taken. In each case this character
                // simply gets no bars this frame.
                slot = AcquireDebugOverlay(root, character, entry, gui);
                if (slot == null)
                {
                    return;
                }
            }

            // The stamp is set before the visibility check, so a slot whose health bar is only
            // hidden stays allocated rather than being released and rebuilt.
            slot.Frame = frame;
            if (!gui.activeSelf)
            {
                // The game hides its own health bar: follow it.
                ShowDebugOverlay(slot, false);
                return;
            }

            var bar = slot.Stagger;
            var showStaggerNow = staggerFraction >= 0f;
            if (showStaggerNow)
            {
                var triggered = character.IsStaggering();
                // The tint is only reapplied when the staggering state flips.
                if (triggered != bar.Triggered)
                {
                    bar.Triggered = triggered;
                    TintStatusMeterRow(bar, DebugStaggerTint, triggered);
                }

                // Shown is on a 0 to 100 scale: a fraction of 0.4 gives a target of 40. The bar
                // width follows the eased Shown value, not the raw fraction.
                bar.Shown = StatusMeterHudLayout.Approach(bar.Shown, staggerFraction * 100f, deltaTime);
                SetStatusMeterRowWidth(bar, StatusMeterHudLayout.FillWidth(bar.Shown));
                // The visibility flag caches the active state, so SetActive is only called when
                // the state changes.
                if (!bar.Visible)
                {
                    bar.Visible = true;
                    bar.Root.gameObject.SetActive(true);
                }
            }
            else if (bar.Visible)
            {
                HideDebugStaggerRow(bar);
            }

            // With the stagger row on, it takes row 0 and meter i sits at row i+1. Without it,
            // meter i sits at row i. MeterBase starts at -1 on acquire, so the first frame always
            // places the rows.
            var metersBase = showStaggerNow ? 1 : 0;
            if (metersBase != slot.MeterBase)
            {
                // The stagger row turned on or off: move the meter rows to
                // their positions under the new base.
                slot.MeterBase = metersBase;
                for (var i = 0; i < slot.Meters.Length; ++i)
                {
                    slot.Meters[i].Root.anchoredPosition = new Vector2(0f,
                        StatusMeterHudLayout.OverlayRowCentre(metersBase + i, DebugOverlayRowHeight));
                }
            }

            // With no meter set and no immobilized countdown, every row still holding a key is
            // freed so that stale meters vanish.
            if (@set != null || immobilized >= 0f)
            {
                UpdateStatusMeterRows(slot.Meters, @set, character.GetSEMan(), immobilized, now, deltaTime);
            }
            else
            {
                FreeDebugOverlayMeterRows(slot);
            }

            // The scan runs from the top meter down and stops at the first visible one. For
            // example, with a base of 1 and only Meters[2] visible, highest is 3.
            var highest = -1;
            for (var i = slot.Meters.Length - 1; i >= 0 && highest < 0; --i)
            {
                if (slot.Meters[i].Visible)
                {
                    highest = metersBase + i;
                }
            }

            // If no meter shows but the stagger bar does, the stack is one row high, at row 0.
            if (highest < 0 && showStaggerNow)
            {
                highest = 0;
            }

            // The overlay is only repositioned when something shows. -1 leaves it hidden below.
            if (highest >= 0)
            {
                PlaceDebugOverlay(slot, gui.transform);
            }

            // The lift is applied even for -1, so the moved name and marks follow the stack when
            // it empties.
            SetDebugOverlayLift(slot, highest);
            ShowDebugOverlay(slot, highest >= 0);
        }

        /// <summary>
        /// Slots are matched by the reference of their HudData entry. A free slot has a null Entry
        /// and never matches a live one.
        /// </summary>
        private static DebugOverlaySlot DebugOverlaySlotOf(object entry)
        {
            for (var i = 0; i < DebugOverlaySlots.Length; ++i)
            {
                var slot = DebugOverlaySlots[i];
                if (slot != null && slot.Entry == entry)
                {
                    return slot;
                }
            }

            return null;
        }

        private static bool AnyStatusMeterShows(StatusMeterSet set, Character character, float now)
        {
            if (set == null)
            {
                return false;
            }

            var seman = character.GetSEMan();
            // The set holds four meter keys, and a key of 0 marks an empty position. -1 is passed
            // as the immobilized value, so only the set's own meters are tested here.
            for (var i = 0; i < 4; ++i)
            {
                if (set.Keys[i] != 0 && StatusMeterShows(set, i, seman, -1f, now, out _, out _))
                {
                    return true;
                }
            }

            return false;
        }

        private static void PlaceDebugOverlay(DebugOverlaySlot slot, Transform gui)
        {
            // HealthTop is kept in the GUI's local space and turned into a world point each frame,
            // so the stack follows the health bar as it moves.
            var top = gui.TransformPoint(slot.HealthTop);
            var position = slot.Root.position;
            // The position is only written when it drifted more than 0.01 units (squared distance
            // 0.0001).
            if ((position - top).sqrMagnitude > 0.0001f)
            {
                position = top;
                slot.Root.position = position;
            }

            var scale = gui.localScale;
            // GuiScale is reset to zero on acquire, so the first placement always sets the scale.
            // The final scale is the GUI scale times the slot's own health-bar scale, with z fixed
            // at 1.
            if (scale != slot.GuiScale)
            {
                // Rescale only when the GUI's scale changes.
                slot.GuiScale = scale;
                slot.Root.localScale = new Vector3(scale.x * slot.Scale, scale.y * slot.Scale, 1f);
            }
        }

        private static void SetDebugOverlayLift(DebugOverlaySlot slot, int highestRow)
        {
            // The marks only move when the lift changes.
            var lift = StatusMeterHudLayout.OverlayLift(highestRow, DebugOverlayRowHeight) * slot.Scale;
            // Marks are repositioned only when the lift differs from the last applied one.
            if (Mathf.Approximately(lift, slot.Lift))
            {
                return;
            }

            // Acquire and release both reset Lift to 0, matching marks that sit at their saved
            // places. A first lift of about 0 therefore needs no move.
            slot.Lift = lift;
            for (var i = 0; i < slot.Marks.Length; ++i)
            {
                var mark = slot.Marks[i];
                if (mark != null)
                {
                    // Each mark is placed at its saved original position, raised by the lift on y
                    // only.
                    mark.anchoredPosition = new Vector2(slot.MarkPlaces[i].x, slot.MarkPlaces[i].y + lift);
                }
            }
        }

        private static void ShowDebugOverlay(DebugOverlaySlot slot, bool shown)
        {
            // The cached flag avoids calling SetActive every frame.
            if (shown == slot.Shown)
            {
                return;
            }

            slot.Shown = shown;
            slot.Root.gameObject.SetActive(shown);
        }

        private static void HideDebugStaggerRow(StatusMeterHudRow bar)
        {
            bar.Visible = false;
            // Shown is reset to 0, so when the bar reappears it grows from empty.
            bar.Shown = 0f;
            bar.Root.gameObject.SetActive(false);
        }

        private static void FreeDebugOverlayMeterRows(DebugOverlaySlot slot)
        {
            for (var i = 0; i < slot.Meters.Length; ++i)
            {
                // A Key of 0 marks a row that is already free.
                if (slot.Meters[i].Key != 0)
                {
                    FreeStatusMeterRow(slot.Meters[i]);
                }
            }
        }

        private static DebugOverlaySlot AcquireDebugOverlay(RectTransform root, Character character, object entry, GameObject gui)
        {
            var guiTransform = gui.transform;
            var health = DebugOverlayHealthRef(entry);
            // Without a RectTransform health bar there is nothing to measure the overlay against,
            // so no slot is taken.
            if (health == null || !(health.transform is RectTransform healthRect))
            {
                return null;
            }

            // The character's own GUI lives at any scale: the overlay is scaled
            // to the size of its health bar.
            var rect = healthRect.rect;
            // The health rect's two corners are moved into the GUI's local space, so the measured
            // size does not depend on how the GUI is nested or scaled.
            var low = guiTransform.InverseTransformPoint(healthRect.TransformPoint(new Vector3(rect.xMin, rect.yMin, 0f)));
            var high = guiTransform.InverseTransformPoint(healthRect.TransformPoint(new Vector3(rect.xMax, rect.yMax, 0f)));
            var scale = StatusMeterHudLayout.OverlayScale(Mathf.Abs(high.x - low.x), Mathf.Abs(high.y - low.y));
            // The negated comparison also rejects a NaN scale.
            if (!(scale > 0f))
            {
                return null;
            }

            DebugOverlaySlot slot = null;
            // The first usable position wins. An empty position gets a new overlay, a position
            // whose root was destroyed (Unity reports it as null) is rebuilt, and a built slot
            // with no entry is reused. A slot in use is skipped.
            for (var i = 0; i < DebugOverlaySlots.Length && slot == null; ++i)
            {
                var existing = DebugOverlaySlots[i];
                if (existing != null && existing.Root == null)
                {
                    // The slot's root was destroyed: build it anew.
                    DebugOverlaySlots[i] = null;
                    existing = null;
                }

                if (existing == null)
                {
                    slot = DebugOverlaySlots[i] = BuildDebugOverlay(root);
                }
                else if (existing.Entry == null)
                {
                    slot = existing;
                }
            }

            // Every slot is in use, so this character gets no bars.
            if (slot == null)
            {
                return null;
            }

            slot.Entry = entry;
            slot.Character = character;
            slot.Gui = gui;
            // The stack is anchored at the horizontal centre of the health bar's top edge, in the
            // GUI's local space.
            slot.HealthTop = new Vector3((low.x + high.x) * 0.5f, Mathf.Max(low.y, high.y), 0f);
            slot.Scale = scale;
            slot.Lift = 0f;
            // MeterBase -1 and GuiScale zero make sure the first draw places the rows and sets the
            // scale.
            slot.MeterBase = -1;
            slot.GuiScale = Vector3.zero;

            // The name and the alerted and aware marks above the health bar
            // move up with the stack.
            var name = DebugOverlayNameRef(entry);
            // Mark indices are fixed: 0 for the name, 1 for alerted, 2 for aware. Release and the
            // lift loop walk the same array.
            SetDebugOverlayMark(slot, 0, name != null ? name.transform as RectTransform : null, guiTransform);
            SetDebugOverlayMark(slot, 1, DebugOverlayAlertedRef(entry), guiTransform);
            SetDebugOverlayMark(slot, 2, DebugOverlayAwareRef(entry), guiTransform);

            // Draw the stack just after the character's GUI.
            if (guiTransform.parent == slot.Root.parent)
            {
                var above = guiTransform.GetSiblingIndex();
                slot.Root.SetSiblingIndex(slot.Root.GetSiblingIndex() < above ? above : above + 1);
            }

            // Paired with the decrement in ReleaseDebugOverlay. The postfix gate reads this count.
            ++DebugOverlaySlotsInUse;
            return slot;
        }

        private static void SetDebugOverlayMark(DebugOverlaySlot slot, int index, RectTransform mark, Transform gui)
        {
            // Only a mark whose centre lies above the health bar's top is tracked and lifted.
            // Marks level with or below it are left alone.
            var above = mark != null && gui.InverseTransformPoint(mark.TransformPoint(mark.rect.center)).y > slot.HealthTop.y;
            slot.Marks[index] = above ? mark : null;
            // The original anchored position is saved so that release can put the mark back
            // exactly.
            slot.MarkPlaces[index] = above ? mark.anchoredPosition : Vector2.zero;
        }

        private static void ReleaseDebugOverlay(DebugOverlaySlot slot)
        {
            // A free slot returns here, so releasing twice never decrements the in-use count
            // twice.
            if (slot.Entry == null)
            {
                return;
            }

            for (var i = 0; i < slot.Marks.Length; ++i)
            {
                var mark = slot.Marks[i];
                if (mark != null)
                {
                    // Marks are restored even when the overlay's root is gone, because they belong
                    // to the game's GUI.
                    mark.anchoredPosition = slot.MarkPlaces[i];
                }

                slot.Marks[i] = null;
            }

            // Once the root has been destroyed there is nothing left to clean up.
            if (slot.Root != null)
            {
                FreeDebugOverlayMeterRows(slot);
                if (slot.Stagger.Visible)
                {
                    HideDebugStaggerRow(slot.Stagger);
                }

                if (slot.Shown)
                {
                    slot.Root.gameObject.SetActive(false);
                }
            }

            slot.Shown = false;
            slot.Entry = null;
            slot.Character = null;
            slot.Gui = null;
            slot.Lift = 0f;
            --DebugOverlaySlotsInUse;
        }

        private static void ReleaseAllDebugOverlays()
        {
            for (var i = 0; i < DebugOverlaySlots.Length; ++i)
            {
                var slot = DebugOverlaySlots[i];
                if (slot != null)
                {
                    ReleaseDebugOverlay(slot);
                }
            }
        }

        private static DebugOverlaySlot BuildDebugOverlay(RectTransform root)
        {
            EnsureStatusMeterSprites();

            var overlay = new GameObject("GCO Debug Overlay", typeof(RectTransform));
            // The overlay starts inactive, so nothing shows until a draw decides it should.
            overlay.SetActive(false);
            // It shares the HUD root's layer so the same camera renders it.
            overlay.layer = root.gameObject.layer;
            var rect = (RectTransform)overlay.transform;
            rect.SetParent(root, false);
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = Vector2.zero;
            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;

            // Scale the rows to the canvas' reference pixels per unit.
            var canvas = root.GetComponentInParent<Canvas>();
            // With a reference of 100 pixels per unit the factor is 1, and with 200 it is 2.
            // Without a canvas, or with a reference of 0, it falls back to 1.
            var unit = canvas != null && canvas.referencePixelsPerUnit > 0f ? canvas.referencePixelsPerUnit / 100f : 1f;

            var slot = new DebugOverlaySlot { Root = rect };
            // Row 0 is the stagger bar; the meters take the rows after it.
            slot.Stagger = BuildStatusMeterRow(rect, 0, 14f, unit);
            slot.Stagger.Root.anchoredPosition = new Vector2(0f,
                StatusMeterHudLayout.OverlayRowCentre(0, DebugOverlayRowHeight));
            // The stagger row starts with its not-staggering tint.
            TintStatusMeterRow(slot.Stagger, DebugStaggerTint, false);
            for (var i = 0; i < slot.Meters.Length; ++i)
            {
                // Meter row i is built for row i+1. Draw moves the rows to row i when no stagger
                // row shows.
                slot.Meters[i] = BuildStatusMeterRow(rect, i + 1, 14f, unit);
            }

            return slot;
        }

        private static void DestroyDebugOverlays()
        {
            // Releasing first restores the moved marks and clears each slot before its GameObject
            // goes away.
            ReleaseAllDebugOverlays();
            for (var i = 0; i < DebugOverlaySlots.Length; ++i)
            {
                var slot = DebugOverlaySlots[i];
                if (slot != null && slot.Root != null)
                {
                    // Object.Destroy takes effect at the end of the frame. The array entry is
                    // cleared now, so later code builds a fresh slot anyway.
                    Object.Destroy(slot.Root.gameObject);
                }

                DebugOverlaySlots[i] = null;
            }

            DebugOverlaySlotsInUse = 0;
            DebugOverlayHud = null;
        }

        private static void ShutdownDebugOverlays()
        {
            DestroyDebugOverlays();
            // The warned flag is cleared too, so a later session can log its own draw failure.
            DebugOverlaysAvailable = DebugOverlayWarned = false;
            DebugOverlaysWanted = DebugStatusMetersOn = DebugStaggerBarsOn = false;
        }

        private static void ProcessGcoGeneralDebugLogging()
        {
            // Debug(null) is the on-switch, and TryBeginDebugLog limits this line to one per
            // second under its key.
            if (!(Debug(null) && TryBeginDebugLog("general-player-status", 1f)))
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                var weaponName = "none";
                var weapon = GetCurrentWeapon(player);
                if (weapon != null && weapon.m_shared != null)
                {
                    weaponName = LocalizeTokenForDebug(weapon.m_shared.m_name);
                }

                var inAttack = false;
                var blocking = false;
                var dodging = false;
                // Each read has its own try, so a failing getter leaves its default of false or 0
                // and the rest of the line is still logged.
                try { inAttack = player.InAttack(); } catch { }
                try { blocking = player.IsBlocking(); } catch { }
                try { dodging = player.InDodge(); } catch { }
                var health = 0f;
                var maxHealth = 0f;
                var stamina = 0f;
                var maxStamina = 0f;
                var eitr = 0f;
                var maxEitr = 0f;
                try { health = player.GetHealth(); maxHealth = player.GetMaxHealth(); } catch { }
                try { stamina = player.GetStamina(); maxStamina = player.GetMaxStamina(); } catch { }
                try { eitr = player.GetEitr(); maxEitr = player.GetMaxEitr(); } catch { }

                Log.LogInfo(
                    $"[GCO Debug] Player hp={health:0.#}/{maxHealth:0.#} stam={stamina:0.#}/{maxStamina:0.#} eitr={eitr:0.#}/{maxEitr:0.#} attack={inAttack} block={blocking} dodge={dodging} weapon={weaponName}");
            }
            catch
            {
            }
        }

        // One log line per second with the local player's combat and debug
        // state, while both verbose and debug logging are on.
        private static void ProcessGcoVerboseDebugLogging()
        {
            // The verbose switch is checked first, so with it off the throttle key is never
            // touched.
            if (!(VerboseDebugLogging != null && VerboseDebugLogging.Value))
            {
                return;
            }

            if (!(DebugLogging != null && DebugLogging.Value) || !TryBeginDebugLog("verbose-debug-status", 1f))
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            try
            {
                var weapon = GetCurrentWeapon(player);
                var weaponName = weapon != null && weapon.m_shared != null ? LocalizeTokenForDebug(weapon.m_shared.m_name) : "none";
                var category = weapon != null ? ClassifyWeaponForAttackContext(player, weapon, GetCurrentAttackInstance(player)) : WeaponCategory.Unarmed;
                // With no attack state the default value is used. Its null AttackInstance prints
                // as "none" below.
                var runtime = AttackStates.TryGetValue(player, out var attackState) ? attackState : default;
                var inAttack = false;
                var blocking = false;
                var dodging = false;
                var grounded = false;
                var fly = false;
                var ghost = false;
                var noCost = false;
                var godMode = false;
                try { inAttack = player.InAttack(); } catch { }
                try { blocking = player.IsBlocking(); } catch { }
                try { dodging = player.InDodge(); } catch { }
                try { grounded = player.IsOnGround(); } catch { }
                try { fly = player.InDebugFlyMode(); } catch { }
                try { ghost = player.InGhostMode(); } catch { }
                try { noCost = player.NoCostCheat(); } catch { }
                try { godMode = player.InGodMode(); } catch { }
                var health = 0f;
                var maxHealth = 0f;
                var stamina = 0f;
                var maxStamina = 0f;
                var eitr = 0f;
                var maxEitr = 0f;
                try { health = player.GetHealth(); maxHealth = player.GetMaxHealth(); } catch { }
                try { stamina = player.GetStamina(); maxStamina = player.GetMaxStamina(); } catch { }
                try { eitr = player.GetEitr(); maxEitr = player.GetMaxEitr(); } catch { }
                var position = Vector3.zero;
                var velocity = Vector3.zero;
                try { position = player.transform.position; } catch { }
                try { velocity = player.GetVelocity(); } catch { }
                var inputs = "none";
                // Held bindings are joined with "+", for example "W+Attack", or "none" when
                // nothing is held.
                try
                {
                    var held = new List<string>();
                    if (ZInput.GetButton("Forward")) held.Add("W");
                    if (ZInput.GetButton("Backward")) held.Add("S");
                    if (ZInput.GetButton("Left")) held.Add("A");
                    if (ZInput.GetButton("Right")) held.Add("D");
                    if (ZInput.GetButton("Block")) held.Add("Block");
                    if (ZInput.GetButton("Attack")) held.Add("Attack");
                    if (ZInput.GetButton("AltKeys")) held.Add("AltKeys");
                    inputs = held.Count == 0 ? "none" : string.Join("+", held);
                }
                catch { }
                // RuntimeHelpers.GetHashCode gives an identity hash, so different attack instances
                // can be told apart even if their type overrides GetHashCode.
                var runtimeAttackDescription = runtime.AttackInstance == null ? "none" : $"{runtime.Category}/{runtime.Role}/hash={RuntimeHelpers.GetHashCode(runtime.AttackInstance)}";
                Log.LogInfo(
                    $"[GCO Verbose] pos=({position.x:0.0},{position.y:0.0},{position.z:0.0}) vel={velocity.magnitude:0.00} grounded={grounded} hp={health:0.#}/{maxHealth:0.#} stam={stamina:0.#}/{maxStamina:0.#} eitr={eitr:0.#}/{maxEitr:0.#} weapon={weaponName} category={category} input={inputs} attack={inAttack} block={blocking} dodge={dodging} runtime={runtimeAttackDescription} gcoImmortal={IsValreZaDebugModeActive()} nativeGod={godMode} fly={fly}/{_gcoDebugFlyDesired} nocost={noCost}/{_gcoNoPlacementCostDesired} ghost={ghost}/{_gcoGhostModeDesired} toggles(fly/noCost/ghost)={IsDebugFlyToggleAllowed()}/{IsDebugNoCostToggleAllowed()}/{IsDebugGhostToggleAllowed()}");
            }
            catch (Exception error)
            {
                // Failures use their own key with a 5 second throttle, so a repeating error does
                // not flood the log.
                if (TryBeginDebugLog("verbose-debug-error", 5f))
                {
                    Log.LogInfo("[GCO Verbose] failed to collect verbose debug state: " + error.Message);
                }
            }
        }

        private static string LocalizeTokenForDebug(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return token;
            }

            try
            {
                // The Localization type and its instance are looked up by reflection on every
                // call, trying a static property first and then a field.
                var localizationType = AccessTools.TypeByName("Localization");
                if (localizationType == null)
                {
                    return token;
                }

                var instance = localizationType.GetProperty("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                    ?? localizationType.GetField("instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
                if (instance == null)
                {
                    return token;
                }

                var localize = localizationType.GetMethod("Localize", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                var localized = localize?.Invoke(instance, new object[] { token }) as string;
                // An empty or non-string result falls back to the raw token, and so does any
                // exception below.
                return string.IsNullOrEmpty(localized) ? token : localized;
            }
            catch
            {
                return token;
            }
        }

        private static void ProcessDebugTestDummyToggles()
        {
            // The two config entries act as one-shot buttons. A true value is a request, consumed
            // by resetting it to false.
            var spawn = SpawnPvpTestDummy;
            var remove = RemovePvpTestDummies;
            var spawnRequested = spawn?.Value == true;
            var removeRequested = remove?.Value == true;
            if (!spawnRequested && !removeRequested)
            {
                return;
            }

            // Without permission the pressed buttons are reset by the helper and nothing runs.
            if (!HasGcoDebugCheatPermission())
            {
                ResetUnauthorizedGcoDebugActionButtons(true);
                return;
            }

            if (spawnRequested)
            {
                // The flag is cleared before the action, so a throwing spawn is not retried every
                // frame.
                spawn.Value = false;
                try
                {
                    SpawnMarkedPvpTestDummy();
                }
                catch (Exception error)
                {
                    Log.LogWarning("Failed to spawn PvP test dummy: " + error.Message);
                }

                // The config is saved so that the cleared button is not read back as true. A save
                // error is ignored.
                try { Instance.Config.Save(); } catch { }
            }

            // Both requests can run in the same call, spawn first and then removal.
            if (removeRequested)
            {
                remove.Value = false;
                try
                {
                    RemoveMarkedPvpTestDummies();
                }
                catch (Exception error)
                {
                    Log.LogWarning("Failed to remove PvP test dummies: " + error.Message);
                }

                try { Instance.Config.Save(); } catch { }
            }
        }
    }
}
