/*
 * Draws a HUD block of meter rows for the local player under Valheim's HUD root.
 * DrawStatusMeterHud first checks that the mod is on and the player is the living local player,
 * builds the block if needed with EnsureStatusMeterHud, assigns and fills rows with
 * UpdateStatusMeterRows and StatusMeterShows, then positions the block with PlaceStatusMeterRows
 * against the crosshair and the nearby Valheim bars. Rows live in the shared StatusMeterHudRows
 * array and are reused: a row with Key 0 is free, and a freed row keeps its objects for the next
 * meter. The container stays inactive until rows are both updated and placed. Placement is cached
 * in the StatusMeterHud X/First/Step/Scale fields.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        // ===== Status meter HUD drawing (local player only) ================

        // Local player only: false when nothing is drawn (mod off, dead, not the local
        // player, no meters, HUD not built); waiting is set while Valheim's bars are not
        // laid out yet.
        private static bool DrawStatusMeterHud(Hud hud, Player player, out bool waiting)
        {
            // Cleared up front so that every early return reports not-waiting; only the placement
            // failure below sets it.
            waiting = false;
            if (!ModActive || player == null || player != Player.m_localPlayer || player.IsDead())
                return false;

            // The meter set is looked up only in meter mode, but the immobilized countdown is read
            // either way, so a countdown alone can still draw one row.
            StatusMeterSet set = null;
            if (StatusMeterModeActive)
                StatusMeters.TryGetValue(player, out set);
            SEMan seman = player.GetSEMan();
            float countdown = StatusMeterImmobilizedCountdown(seman);
            // && binds tighter than ||, so EnsureStatusMeterHud runs (and may build the block)
            // only when there is a set or a countdown of zero or more.
            if (set == null && countdown < 0f || !EnsureStatusMeterHud(hud))
                return false;

            // Rows are updated before placement, so the layout work below is skipped on frames
            // where no row is visible; the container is not deactivated here.
            if (!UpdateStatusMeterRows(
                StatusMeterHudRows, set, seman, countdown,
                Time.time, Time.deltaTime))
            {
                return false;
            }
            // Placement needs Valheim's bars to be laid out; until then the container is left as
            // it is and the caller is told to retry.
            if (!PlaceStatusMeterRows(hud))
            {
                waiting = true;
                return false;
            }
            // Activating only when inactive avoids a SetActive call on every frame.
            if (!StatusMeterHudContainer.activeSelf)
                StatusMeterHudContainer.SetActive(true);
            return true;
        }

        // Frees rows whose meter is gone, hands free rows to newly shown meters (the
        // immobilized meter may evict one), then updates each visible row's tint and width.
        // Returns whether any row is visible.
        private static bool UpdateStatusMeterRows(
            StatusMeterHudRow[] rows,
            StatusMeterSet set,
            SEMan seman,
            float countdown,
            float now,
            float deltaTime)
        {
            // Any countdown of zero or more counts as immobilized; a negative countdown means
            // none.
            bool totalImmobilized = countdown >= 0f;
            for (int row = 0; row < rows.Length; row++)
            {
                StatusMeterHudRow candidate = rows[row];
                // Key 0 marks a free row.
                if (candidate.Key == 0) continue;
                // While the countdown runs, the immobilized row is kept even if the set lacks that
                // key or is null. Every other row is freed once its key is in none of the set's
                // four slots.
                if (!totalImmobilized || candidate.Key != StatusMeterKeyImmobilized)
                {
                    if (set == null || StatusMeterSlotOf(set, candidate.Key) < 0)
                        FreeStatusMeterRow(candidate);
                }
            }
            if (set != null)
            {
                // Meters that already own a row are skipped, so a row keeps its meter and its
                // Shown value from frame to frame.
                for (int slot = 0; slot < 4; slot++)
                {
                    int key = set.Keys[slot];
                    if (key == 0 || StatusMeterRowOf(rows, key) >= 0) continue;
                    bool shown;
                    float shownValue;
                    // A meter takes a row only once StatusMeterShows says it is visible. When
                    // every row is taken, TakeStatusMeterRow returns false and the meter waits for
                    // a later frame.
                    if (!StatusMeterShows(set, slot, seman, countdown, now, out shown, out shownValue))
                        continue;
                    TakeStatusMeterRow(rows, key, set.Statuses[slot]);
                }
            }
            // The immobilized meter needs a row during a countdown even when the set has no slot
            // for it.
            if (totalImmobilized && StatusMeterRowOf(rows, StatusMeterKeyImmobilized) < 0)
            {
                // With no free row, the row holding the key in the slot that FindStatusMeterSlot
                // returns is freed and given to the immobilized meter. If that key owns no row,
                // nothing is evicted this frame.
                if (!TakeStatusMeterRow(rows, StatusMeterKeyImmobilized, 0) && set != null)
                {
                    int eviction = FindStatusMeterSlot(
                        set, StatusMeterKeyImmobilized, now, seman);
                    int evictedRow = StatusMeterRowOf(rows, set.Keys[eviction]);
                    if (evictedRow >= 0)
                    {
                        FreeStatusMeterRow(rows[evictedRow]);
                        TakeStatusMeterRow(rows, StatusMeterKeyImmobilized, 0);
                    }
                }
            }

            bool anyVisible = false;
            for (int row = 0; row < rows.Length; row++)
            {
                StatusMeterHudRow visibleRow = rows[row];
                if (visibleRow.Key == 0) continue;
                // Slot is -1 when there is no set or the key has left it; only the immobilized row
                // during a countdown survives that case.
                int slot = set != null ? StatusMeterSlotOf(set, visibleRow.Key) : -1;
                bool triggered;
                float target;
                if (totalImmobilized && visibleRow.Key == StatusMeterKeyImmobilized)
                {
                    triggered = true;
                    target = 100f * countdown;
                }
                else if (slot < 0 || !StatusMeterShows(
                    set, slot, seman, countdown, now, out triggered, out target))
                {
                    // A row whose meter stopped showing is freed in this same pass, so a row taken
                    // above can vanish on the same frame.
                    FreeStatusMeterRow(visibleRow);
                    continue;
                }
                // Status rows (kind 2) take their icon from the slot's status hash. If the slot's
                // status changed under the same key, the icon and tint are rebuilt.
                if (visibleRow.Kind == 2 && slot >= 0
                    && visibleRow.IconHash != set.Statuses[slot])
                {
                    SetStatusMeterRowKind(
                        visibleRow, visibleRow.Kind, set.Statuses[slot]);
                }
                // The row is retinted only when the triggered state flips.
                if (triggered != visibleRow.Triggered)
                    SetStatusMeterRowTriggered(visibleRow, triggered);
                // TakeStatusMeterRow and FreeStatusMeterRow reset Shown to 0, so an untriggered
                // meter on a fresh row grows in from empty.
                visibleRow.Shown = triggered
                    ? target // triggered values snap; others approach
                    : StatusMeterHudLayout.Approach(visibleRow.Shown, target, deltaTime);
                // SetStatusMeterRowWidth ignores tiny changes, so the easing does not touch the
                // layout every frame.
                SetStatusMeterRowWidth(
                    visibleRow, StatusMeterHudLayout.FillWidth(visibleRow.Shown));
                // The row's GameObject is activated lazily and kept in step with the Visible flag.
                if (!visibleRow.Visible)
                {
                    visibleRow.Visible = true;
                    visibleRow.Root.gameObject.SetActive(true);
                }
                anyVisible = true;
            }
            return anyVisible;
        }

        /// <summary>
        /// Takes the lowest free index, which fixes the row's vertical place, since
        /// PlaceStatusMeterRows positions row i at first + i * step. Returns false when all rows
        /// are in use.
        /// </summary>
        private static bool TakeStatusMeterRow(StatusMeterHudRow[] rows, int key, int statusHash)
        {
            for (int row = 0; row < rows.Length; row++)
            {
                StatusMeterHudRow candidate = rows[row];
                if (candidate.Key != 0) continue;
                candidate.Key = key;
                // A new owner always starts from an empty bar.
                candidate.Shown = 0f;
                SetStatusMeterRowKind(
                    candidate, StatusMeterKindOfKey(key), statusHash);
                return true;
            }
            return false;
        }

        // One meter's target this frame: the immobilized meter follows its countdown, the
        // lightning meter flashes down over half a second, a status meter follows its
        // effect's remaining time (or flashes full briefly); otherwise the meter's current
        // value. Shown while triggered or above the minimum.
        private static bool StatusMeterShows(
            StatusMeterSet set,
            int slot,
            SEMan seman,
            float countdown,
            float now,
            out bool triggered,
            out float value)
        {
            // Elapsed is the time since the slot's Filled stamp. A stamp later than now gives a
            // negative value, and an infinite one gives infinity; both skip the timed cases below.
            int key = set.Keys[slot];
            float elapsed = now - set.Filled[slot];
            triggered = false;
            value = 0f;

            // The countdown wins over every other rule for the immobilized key.
            if (key == StatusMeterKeyImmobilized && countdown >= 0f)
            {
                triggered = true;
                value = 100f * countdown;
                return true;
            }
            if (elapsed >= 0f && !float.IsInfinity(elapsed))
            {
                if (key == StatusMeterKeyLightning)
                {
                    // Flashes full, then drains over 0.5 s: at 0.1 s the value is 100 * (1 - 0.2)
                    // = 80, and from 0.5 s on the meter falls through to its current value.
                    if (elapsed < 0.5f)
                    {
                        triggered = true;
                        value = 100f * (1f - elapsed / 0.5f);
                    }
                }
                else
                {
                    // Seman may be null, which leaves effect null. The effect counts only when
                    // GetDuration() is at most elapsed + 0.05 s.
                    StatusEffect effect = seman?.GetStatusEffect(set.Statuses[slot]);
                    if (effect != null && effect.GetDuration() <= elapsed + 0.05f)
                    {
                        triggered = true;
                        // An effect with a positive m_ttl scales its remaining time into 0..100
                        // through RemainingFraction; one without m_ttl shows full.
                        value = effect.m_ttl > 0f
                            ? 100f * StatusMeterHudLayout.RemainingFraction(
                                effect.GetRemaningTime(), effect.m_ttl)
                            : 100f;
                    }
                    else if (elapsed < 0.5f)
                    {
                        triggered = true;
                        value = 100f;
                    }
                }
            }
            if (!triggered)
                value = CurrentStatusMeterValue(set, slot, now);
            return triggered || value > CloseRangeMinimumRadius;
        }

        /// <summary>
        /// Returns the first of the four slots holding key, or -1. Callers never pass 0, which
        /// would match an empty slot.
        /// </summary>
        private static int StatusMeterSlotOf(StatusMeterSet set, int key)
        {
            for (int slot = 0; slot < 4; slot++)
                if (set.Keys[slot] == key) return slot;
            return -1;
        }

        /// <summary>
        /// Returns the first row holding key, or -1. A key of 0 would match the first free row.
        /// </summary>
        private static int StatusMeterRowOf(StatusMeterHudRow[] rows, int key)
        {
            for (int row = 0; row < rows.Length; row++)
                if (rows[row].Key == key) return row;
            return -1;
        }

        /// <summary>
        /// Only Key and Shown are cleared; Kind, icon and tint stay until the next
        /// TakeStatusMeterRow sets them.
        /// </summary>
        private static void FreeStatusMeterRow(StatusMeterHudRow row)
        {
            row.Key = 0;
            row.Shown = 0f;
            // The GameObject is touched only when the Visible flag says it is active, keeping the
            // flag and the object in step.
            if (!row.Visible) return;
            row.Visible = false;
            row.Root.gameObject.SetActive(false);
        }

        // Icon, tint and width follow the row's kind whenever a new meter takes it.
        private static void SetStatusMeterRowKind(StatusMeterHudRow row, int kind, int statusHash)
        {
            row.Kind = kind;
            row.IconHash = statusHash;
            Sprite icon;
            // Kind 0 uses the root icon and kind 1 the lightning icon. Any other kind looks up the
            // status effect's own icon in ObjectDB, and a missing ObjectDB, hash 0 or unknown hash
            // leaves the icon disabled.
            if (kind == 0) icon = StatusMeterRootIconSprite;
            else if (kind == 1) icon = StatusMeterLightningIconSprite;
            else
            {
                StatusEffect effect = ObjectDB.instance != null && statusHash != 0
                    ? ObjectDB.instance.GetStatusEffect(statusHash) : null;
                icon = effect != null ? effect.m_icon : null;
            }
            row.IconImage.sprite = icon;
            row.IconImage.enabled = icon != null;
            // Retints with the current triggered state so the new kind's colour applies at once.
            SetStatusMeterRowTriggered(row, row.Triggered);
            // A negative width marks the cached width as unknown, so the next
            // SetStatusMeterRowWidth always applies.
            row.Width = -1f;
        }

        private static void SetStatusMeterRowTriggered(StatusMeterHudRow row, bool triggered)
        {
            row.Triggered = triggered;
            // A kind outside 0..2 falls back to tint index 2.
            TintStatusMeterRow(
                row,
                StatusMeterTints[row.Kind >= 0 && row.Kind < 3
                    ? row.Kind : 2],
                triggered);
        }

        // Fill, edge and icon all brighten together while triggered so the flash reads as
        // one event rather than three.
        private static void TintStatusMeterRow(StatusMeterHudRow row, Color tint, bool triggered)
        {
            // For a pure red tint, the triggered fill is Lerp(red, white, 0.45) = (1, 0.45, 0.45).
            row.FillImage.color = triggered ? Color.Lerp(tint, Color.white, 0.45f) : tint;
            row.EdgeImage.color = triggered ? Color.white : Color.Lerp(tint, Color.white, 0.7f);
            row.IconImage.color = triggered ? Color.white : StatusMeterIconDim;
        }

        // Width changes under 0.2 units are skipped (except a drop to zero), and the edge
        // is hidden below 2 units.
        private static void SetStatusMeterRowWidth(StatusMeterHudRow row, float width)
        {
            // Going from 50.0 to 50.1 is skipped. Going from 0.15 to 0 is applied, because a drop
            // to zero always lands. A cached width of -1 never skips.
            if (row.Width >= 0f && Mathf.Abs(width - row.Width) < 0.2f
                && (width != 0f || row.Width == 0f))
                return;
            row.Width = width;
            row.Fill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            bool showEdge = width >= 2f;
            if (row.Edge.activeSelf != showEdge)
                row.Edge.SetActive(showEdge);
        }

        // Centres the rows on the crosshair horizontally, between the crosshair and the
        // stamina bar (below the stealth and arrow charge bars), above the eitr and
        // adrenaline bars. Returns false only while Valheim's bars are not laid out yet
        // (nothing moved); the caller retries every frame.
        private static bool PlaceStatusMeterRows(Hud hud)
        {
            // Same prerequisites as EnsureStatusMeterHud, checked again because the HUD can change
            // after the block is built.
            if (hud.m_rootObject == null
                || !(hud.m_rootObject.transform is RectTransform root)
                || hud.m_crosshair == null
                || hud.m_staminaBar2Root == null)
            {
                return false;
            }
            RectTransform crosshair = hud.m_crosshair.rectTransform;
            // The crosshair's rect centre is carried through world space into the root's local
            // space, so scales and pivots between them cancel out.
            Vector3 local = root.InverseTransformPoint(
                crosshair.TransformPoint(crosshair.rect.center));
            float scannerTop = TopIn(root, hud.m_staminaBar2Root);
            // Band is the midpoint between the crosshair and the stamina bar's top: a crosshair at
            // y 0 and a stamina top at -200 give -100, and wanted is then -108.
            float band = (local.y + scannerTop) * 0.5f;
            float wanted = band - 8f;
            if (hud.m_stealthBar != null
                && (hud.m_stealthBar.transform is RectTransform stealth))
            {
                float stealthBottom = BottomIn(root, stealth);
                // With a stealth bar, half its height replaces the fixed 8 (Max guards an inverted
                // rect). If its bottom sits above the stamina top, wanted is capped there so the
                // rows start below it.
                wanted = band - Mathf.Max(0f, TopIn(root, stealth) - stealthBottom) * 0.5f;
                if (stealthBottom > scannerTop)
                    wanted = Mathf.Min(wanted, stealthBottom);
            }
            if (ArrowChargeBar != null && ArrowChargeBar.parent != null)
            {
                // The ratio of the parent's world y scale to the root's gives the charge bar's
                // scale in root space; a zero root scale falls back to 1.
                float rootScale = root.lossyScale.y;
                float chargeScale = rootScale != 0f
                    ? ArrowChargeBar.parent.lossyScale.y / rootScale
                    : 1f;
                // This cap comes from the charge bar's rect bottom, measured against
                // ArrowChargeMiddle and offset from the band, and applies even while the bar is
                // hidden. When the bar is active, its actual bottom also caps wanted.
                wanted = Mathf.Min(wanted, band
                    + chargeScale * (ArrowChargeBar.rect.yMin * ArrowChargeBar.localScale.y
                        - ArrowChargeMiddle));
                if (ArrowChargeBar.gameObject.activeInHierarchy)
                    wanted = Mathf.Min(
                        wanted, BottomIn(root, ArrowChargeBar));
            }
            // Reserve is the lowest y the rows may reach. It starts at the stamina top and is
            // raised to the eitr or adrenaline top when that top lies below wanted.
            float reserve = scannerTop;
            if (hud.m_eitrBarRoot != null)
            {
                float eitrTop = TopIn(root, hud.m_eitrBarRoot);
                if (eitrTop < wanted) reserve = Mathf.Max(reserve, eitrTop);
            }
            if (hud.m_adrenalineBarRoot != null)
            {
                float adrenalineTop = TopIn(root, hud.m_adrenalineBarRoot);
                if (adrenalineTop < wanted) reserve = Mathf.Max(reserve, adrenalineTop);
            }
            // Row height comes from the same crosshair-derived icon size the rows were built with.
            // PlaceRows returns the first row's y, the step between rows and a shared scale.
            float rowHeight = StatusMeterHudLayout.RowHeight(StatusMeterIconSize(hud, root));
            float targetFirst, targetStep, targetScale;
            StatusMeterHudLayout.PlaceRows(
                wanted, reserve, rowHeight, out targetFirst, out targetStep, out targetScale);
            // A scale under 0.5 is taken as the bars not being laid out yet: nothing moves and the
            // caller sets waiting.
            if (targetScale < 0.5f) return false;
            // When nothing moved by more than CloseRangeMinimumRadius (or 0.001 in scale), the
            // rows stay put. The NaN X set at build time fails this test, so the first call always
            // places the rows.
            if (Mathf.Abs(local.x - StatusMeterHudX) < CloseRangeMinimumRadius
                && Mathf.Abs(targetFirst - StatusMeterHudFirst) < CloseRangeMinimumRadius
                && Mathf.Abs(targetStep - StatusMeterHudStep) < CloseRangeMinimumRadius
                && Mathf.Abs(targetScale - StatusMeterHudScale) < 0.001f)
                return true;
            StatusMeterHudX = local.x;
            StatusMeterHudFirst = targetFirst;
            StatusMeterHudStep = targetStep;
            StatusMeterHudScale = targetScale;
            for (int slot = 0; slot < StatusMeterHudRows.Length; slot++)
            {
                RectTransform row = StatusMeterHudRows[slot].Root;
                // Row i sits at targetFirst + i * targetStep, with every row centred on the
                // crosshair's x.
                row.anchoredPosition = new Vector2(local.x, targetFirst + slot * targetStep);
                row.localScale = new Vector3(targetScale, targetScale, 1f);
            }
            return true;
        }

        // Top/bottom of `rect` in the HUD root's local space (y-up), whatever either
        // transform's scale or both pivots are.
        private static float TopIn(RectTransform root, RectTransform rect)
        {
            // Carries the rect's local point (0, yMax) to world space and back into root space;
            // only y is used, so x is irrelevant.
            return root.InverseTransformPoint(
                rect.TransformPoint(new Vector3(0f, rect.rect.yMax, 0f))).y;
        }

        /// <summary>
        /// Same path as TopIn, using yMin.
        /// </summary>
        private static float BottomIn(RectTransform root, RectTransform rect)
        {
            return root.InverseTransformPoint(
                rect.TransformPoint(new Vector3(0f, rect.rect.yMin, 0f))).y;
        }

        // 0.8 of the crosshair's height in the root's space; degenerate cases fall back
        // to 20.
        private static float StatusMeterIconSize(Hud hud, RectTransform root)
        {
            RectTransform crosshair = hud.m_crosshair.rectTransform;
            float rootScale = root.lossyScale.y;
            // The crosshair's height is scaled by the ratio of its world y scale to the root's: a
            // 32-unit crosshair at equal scales gives 32 * 0.8 = 25.6.
            float local = crosshair.rect.height
                * (rootScale != 0f ? Mathf.Abs(crosshair.lossyScale.y / rootScale) : 1f);
            return local > 0f ? local * 0.8f : 20f;
        }

        // The HUD block, built once per (re)built HUD and parented under its root.
        private static bool EnsureStatusMeterHud(Hud hud)
        {
            // Unity's overloaded == treats a destroyed Hud as null, so a Hud torn down and rebuilt
            // forces a fresh block.
            if (StatusMeterHudContainer != null && StatusMeterHudOwner == hud
                && StatusMeterHudOwner != null)
            {
                return true;
            }
            // Any earlier block goes first, so at most one block exists at a time.
            DestroyStatusMeterHud();
            if (hud.m_rootObject == null
                || !(hud.m_rootObject.transform is RectTransform root)
                || hud.m_crosshair == null
                || hud.m_staminaBar2Root == null)
            {
                // The warning is logged once; nothing in this code clears the flag.
                if (!StatusMeterHudWarned)
                {
                    StatusMeterHudWarned = true;
                    Log.LogWarning("Status meters: Valheim's HUD has no root, crosshair "
                        + "or stamina bar here (another HUD mod?); your meters are not "
                        + "drawn.");
                }
                return false;
            }
            EnsureStatusMeterSprites();
            GameObject containerObject = new GameObject(
                "GCO Status Meters", typeof(RectTransform));
            // Built inactive; DrawStatusMeterHud activates it only after rows are updated and
            // placed.
            containerObject.SetActive(false);
            // Takes the crosshair's layer, and every child below copies the layer from its parent.
            containerObject.layer = hud.m_crosshair.gameObject.layer;
            RectTransform container = (RectTransform)containerObject.transform;
            container.SetParent(root, false);
            // A zero-size container anchored at the root's pivot puts the rows' anchoredPosition
            // origin at the root's local origin. That is the space TopIn, BottomIn and the
            // crosshair position are measured in.
            container.anchorMin = container.anchorMax = root.pivot;
            container.pivot = new Vector2(0.5f, 0.5f);
            container.sizeDelta = Vector2.zero;
            container.anchoredPosition = Vector2.zero;
            container.localRotation = Quaternion.identity;
            container.localScale = Vector3.one;
            Canvas canvas = root.GetComponentInParent<Canvas>();
            // The sprites are made at 100 pixels per unit, so the sliced frame's border is scaled
            // by the canvas reference: a reference of 200 gives a multiplier of 2.
            float frameMultiplier = canvas != null && canvas.referencePixelsPerUnit > 0f
                ? canvas.referencePixelsPerUnit / 100f : 1f;
            float iconSize = StatusMeterIconSize(hud, root);
            for (int slot = 0; slot < StatusMeterHudRows.Length; slot++)
                StatusMeterHudRows[slot] = BuildStatusMeterRow(
                    container, slot, iconSize, frameMultiplier);
            StatusMeterHudContainer = containerObject;
            StatusMeterHudOwner = hud;
            // NaN never compares within range, so the first PlaceStatusMeterRows call always
            // positions the new rows.
            StatusMeterHudX = float.NaN;
            return true;
        }

        // One row: the track, the left-anchored fill with its leading edge, the sliced
        // frame and the icon, children in draw order. No graphic takes raycasts.
        private static StatusMeterHudRow BuildStatusMeterRow(
            RectTransform parent,
            int index,
            float iconSize,
            float frameMultiplier)
        {
            GameObject rootObject = new GameObject(
                "Row " + index, typeof(RectTransform));
            rootObject.SetActive(false);
            rootObject.layer = parent.gameObject.layer;
            RectTransform root = (RectTransform)rootObject.transform;
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            // The row and its track are 120 by 6. The frame is 124 by 10, which leaves a 2-unit
            // margin on each side for its rim.
            root.sizeDelta = new Vector2(120f, 6f);
            Image track = NewStatusMeterImage("Track", root, null);
            track.color = StatusMeterTrackColour;
            RectTransform trackRect = track.rectTransform;
            trackRect.anchorMin = trackRect.anchorMax = new Vector2(0.5f, 0.5f);
            trackRect.pivot = new Vector2(0.5f, 0.5f);
            trackRect.sizeDelta = new Vector2(120f, 6f);
            Image fill = NewStatusMeterImage("Fill", trackRect, StatusMeterFillSprite);
            RectTransform fillRect = fill.rectTransform;
            // The fill is pinned to the track's left edge and stretches its height through the
            // anchors; only sizeDelta.x, set by SetStatusMeterRowWidth, changes its width.
            fillRect.anchorMin = new Vector2(0f, 0f);
            fillRect.anchorMax = new Vector2(0f, 1f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = Vector2.zero;
            fillRect.sizeDelta = new Vector2(0f, 0f);
            Image edge = NewStatusMeterImage("Leading edge", fillRect, null);
            RectTransform edgeRect = edge.rectTransform;
            // The edge is a 2-unit strip at the fill's right end, drawn inside the fill and moving
            // with it.
            edgeRect.anchorMin = new Vector2(1f, 0f);
            edgeRect.anchorMax = new Vector2(1f, 1f);
            edgeRect.pivot = new Vector2(1f, 0.5f);
            edgeRect.anchoredPosition = Vector2.zero;
            edgeRect.sizeDelta = new Vector2(2f, 0f);
            edge.gameObject.SetActive(false);
            Image frame = NewStatusMeterImage("Frame", root, StatusMeterFrameSprite);
            // A sliced frame with no centre draws only the border rim over the track and fill.
            frame.type = Image.Type.Sliced;
            frame.fillCenter = false;
            frame.pixelsPerUnitMultiplier = frameMultiplier;
            RectTransform frameRect = frame.rectTransform;
            frameRect.anchorMin = frameRect.anchorMax = new Vector2(0.5f, 0.5f);
            frameRect.pivot = new Vector2(0.5f, 0.5f);
            frameRect.sizeDelta = new Vector2(124f, 10f);
            Image icon = NewStatusMeterImage("Icon", root, null);
            icon.preserveAspect = true;
            icon.enabled = false;
            RectTransform iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);
            // For a 20-unit icon, x = -62 - 10 + 3 = -69, so the icon's right side sits 3 units
            // inside the frame's left edge at -62.
            float iconX = -62f - iconSize * 0.5f + 3f;
            iconRect.anchoredPosition = new Vector2(iconX, 0f);
            return new StatusMeterHudRow
            {
                Root = root,
                Fill = fillRect,
                FillImage = fill,
                EdgeImage = edge,
                IconImage = icon,
                Edge = edge.gameObject,
            };
        }

        private static Image NewStatusMeterImage(
            string name, RectTransform parent, Sprite sprite)
        {
            // The CanvasRenderer and Image are added at creation; SetParent with false keeps local
            // values so the anchors set by callers are relative to the parent.
            GameObject gameObject = new GameObject(
                name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            gameObject.layer = parent.gameObject.layer;
            gameObject.transform.SetParent(parent, false);
            Image image = gameObject.GetComponent<Image>();
            image.sprite = sprite;
            // Raycasts are off so the meters never block clicks on the HUD.
            image.raycastTarget = false;
            return image;
        }

        // An 8x8 point-filtered frame with a two-colour rim and a clear centre, a vertical
        // grey gradient for the fill (tinted per row), and the embedded icons.
        private static void EnsureStatusMeterSprites()
        {
            // Each sprite is made only while its field is null, so repeat calls after a HUD
            // rebuild reuse the existing textures.
            if (StatusMeterFrameSprite == null)
            {
                Texture2D texture = new Texture2D(8, 8, TextureFormat.RGBA32, false)
                {
                    name = "GCO Status Meter Frame",
                };
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                StatusMeterFrameTexture = texture;
                Color32[] pixels = new Color32[64];
                for (int y = 0; y < 8; y++)
                {
                    for (int x = 0; x < 8; x++)
                    {
                        // Rim is the pixel's distance to the nearest edge: (1, 5) gives min(1, 5,
                        // 6, 2) = 1, an inner rim pixel, while pixels 2 or more in stay clear.
                        int rim = Math.Min(Math.Min(x, y), Math.Min(7 - x, 7 - y));
                        pixels[y * 8 + x] = rim == 0 ? (Color32)StatusMeterFrameOuter
                            : rim == 1 ? (Color32)StatusMeterFrameInner
                            : new Color32(0, 0, 0, 0);
                    }
                }
                StatusMeterFrameTexture.SetPixels32(pixels);
                // The CPU copy of the pixels is released once uploaded.
                StatusMeterFrameTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                StatusMeterFrameSprite = Sprite.Create(
                    StatusMeterFrameTexture,
                    new Rect(0f, 0f, 8f, 8f),
                    new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect,
                    new Vector4(2f, 2f, 2f, 2f));
                StatusMeterFrameSprite.name = "GCO Status Meter Frame";
            }
            if (StatusMeterFillSprite == null)
            {
                Texture2D texture = new Texture2D(4, 16, TextureFormat.RGBA32, false)
                {
                    name = "GCO Status Meter Fill",
                };
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                StatusMeterFillTexture = texture;
                Color32[] pixels = new Color32[64];
                for (int row = 0; row < 16; row++)
                {
                    // SetPixels32 fills rows from the bottom, so the fill runs from grey at
                    // RollInputOpenEat at the bottom to white at the top, and the row tint
                    // multiplies it.
                    byte grey = (byte)Mathf.RoundToInt(
                        255f * Mathf.Lerp(RollInputOpenEat, 1f, row / 15f));
                    for (int column = 0; column < 4; column++)
                        pixels[row * 4 + column] = new Color32(grey, grey, grey, 255);
                }
                StatusMeterFillTexture.SetPixels32(pixels);
                StatusMeterFillTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                StatusMeterFillSprite = Sprite.Create(
                    StatusMeterFillTexture,
                    new Rect(0f, 0f, 4f, 16f),
                    new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect);
                StatusMeterFillSprite.name = "GCO Status Meter Fill";
            }
            if (StatusMeterRootIconSprite == null)
            {
                StatusMeterRootIconSprite = LoadStatusMeterIcon(
                    StatusMeterRootIconResource, "GCO Root Icon", out StatusMeterRootIconTexture);
            }
            if (StatusMeterLightningIconSprite == null)
            {
                StatusMeterLightningIconSprite = LoadStatusMeterIcon(
                    StatusMeterLightningIconResource, "GCO Lightning Icon",
                    out StatusMeterLightningIconTexture);
            }
        }

        // Looks up ImageConversion.LoadImage(Texture2D, byte[], bool) by reflection, once;
        // null when it is not there.
        private static MethodInfo FindStatusMeterLoadImage()
        {
            // The sought flag is set before searching, so a failed search is cached and later
            // calls return null without repeating it.
            if (StatusMeterLoadImageSought) return StatusMeterLoadImage;
            StatusMeterLoadImageSought = true;
            try
            {
                foreach (MethodInfo candidate in typeof(ImageConversion).GetMethods(
                    BindingFlags.Public | BindingFlags.Static))
                {
                    if (candidate.Name != "LoadImage") continue;
                    // A candidate whose parameters cannot be read is skipped rather than ending
                    // the search.
                    try
                    {
                        ParameterInfo[] parameters = candidate.GetParameters();
                        if (candidate.ReturnType == typeof(bool) && parameters.Length == 3
                            && parameters[0].ParameterType == typeof(Texture2D)
                            && parameters[1].ParameterType == typeof(byte[])
                            && parameters[2].ParameterType == typeof(bool))
                        {
                            return StatusMeterLoadImage = candidate;
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return null;
        }

        // Reads an embedded PNG into a mipmapped, trilinear sprite; null (with a warning)
        // when the resource is missing or cannot be decoded.
        private static Sprite LoadStatusMeterIcon(
            string resource, string name, out Texture2D texture)
        {
            texture = null;
            using (Stream stream = typeof(ZendeTraPlugin).Assembly
                .GetManifestResourceStream(resource))
            {
                if (stream == null)
                {
                    Log.LogWarning("Status meters: the embedded icon " + resource
                        + " is missing; that meter shows no icon.");
                    return null;
                }
                // Stream.Read may return fewer bytes than asked, so it loops until the buffer is
                // full or the stream ends; a short read leaves read below the length.
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int chunk = stream.Read(bytes, read, bytes.Length - read);
                    if (chunk <= 0) break;
                    read += chunk;
                }
                // The 2x2 texture is a placeholder with mipmaps enabled; a successful LoadImage
                // replaces its size and pixels.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name };
                MethodInfo load = FindStatusMeterLoadImage();
                // The third argument false keeps the texture readable, so the Apply below can
                // still build its mipmaps.
                object loaded = read == bytes.Length && load != null
                    ? load.Invoke(null, new object[] { texture, bytes, false })
                    : null;
                // A short read, a missing LoadImage or a false result all end here; the texture is
                // destroyed and the out value cleared.
                if (!(loaded is bool) || !(bool)loaded)
                {
                    Log.LogWarning("Status meters: the embedded icon " + resource
                        + " could not be read; that meter shows no icon.");
                    UnityEngine.Object.Destroy(texture);
                    texture = null;
                    return null;
                }
                texture.filterMode = FilterMode.Trilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                // Builds the mipmaps from the decoded image, then frees the CPU copy.
                texture.Apply(updateMipmaps: true, makeNoLongerReadable: true);
                Sprite result = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, texture.width, texture.height),
                    new Vector2(0.5f, 0.5f),
                    100f, 0, SpriteMeshType.FullRect);
                result.name = name;
                return result;
            }
        }

        // Hides the block; with freeRows every built row is freed as well.
        private static void HideStatusMeterHud(bool freeRows)
        {
            // Hiding only deactivates the container; the rows keep their keys unless freeRows is
            // set.
            if (StatusMeterHudContainer != null && StatusMeterHudContainer.activeSelf)
                StatusMeterHudContainer.SetActive(false);
            if (!freeRows) return;
            for (int slot = 0; slot < StatusMeterHudRows.Length; slot++)
            {
                StatusMeterHudRow row = StatusMeterHudRows[slot];
                // Slots may be null after DestroyStatusMeterHud, and a row whose Root is gone is
                // skipped.
                if (row != null && row.Root != null) FreeStatusMeterRow(row);
            }
        }

        // Destroys the block and forgets its rows; the next HUD builds it anew.
        private static void DestroyStatusMeterHud()
        {
            if (StatusMeterHudContainer != null)
                UnityEngine.Object.Destroy(StatusMeterHudContainer);
            // The fields are cleared at once, so the next EnsureStatusMeterHud call sees no block
            // and builds a new one.
            StatusMeterHudContainer = null;
            StatusMeterHudOwner = null;
            for (int slot = 0; slot < StatusMeterHudRows.Length; slot++)
                StatusMeterHudRows[slot] = null;
        }
    }
}
