/*
 * Predicts a ranged weapon's shot spread and turns it into a screen radius that scales the HUD bow
 * ring, and keeps a stack of hit-cast contexts that Harmony patches on melee, area, projectile and
 * Aoe hits fill with the attacker's hit shape. It also binds the two PvE/PvP "localize dodge and
 * parry" settings and packs them into announcement bits that the server sends to clients. It
 * publishes the bits in force on the local player's ZDO and builds the status text. All state
 * lives in static fields shared by these methods. A context must be pushed before a Fill method
 * can write to it, and each push is popped by a finalizer so the stack stays balanced even when
 * the patched method throws.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UE = UnityEngine;
using UI = UnityEngine.UI;

namespace ZendeTra
{
    public sealed partial class ZendeTraPlugin : BaseUnityPlugin
    {
        public static void RangedCrosshairPrefix(Player player, ref float bowDrawPercentage)
        {
            // Stored before the override below, so ArrowChargeDraw keeps the real draw even when
            // the caller is made to see 1.
            ArrowChargeDraw = bowDrawPercentage;
            // A loaded weapon counts only while nothing is being drawn (percentage 0 or less) and
            // a player is present.
            LoadedRangedWeapon = bowDrawPercentage <= 0f && player != null && IsLoadedRingWeapon(player);
            LoadedRangedRing = LoadedRangedWeapon && BowRingShowsTrueSpread.Value;
            // Forcing the caller's value to 1 lets the ring show for a loaded weapon;
            // PredictRangedSpread still reads the real draw from ArrowChargeDraw.
            if (LoadedRangedRing)
                bowDrawPercentage = 1f;
        }

        /// <summary>
        /// Returns the predicted spread angle in degrees, or -1 when the current weapon is not a
        /// bow or crossbow projectile weapon. The weapon accuracy is scaled by the mod multiplier,
        /// ammo accuracy is added, the draw or skill blend is applied, and then any shot-spread
        /// adjustment.
        /// </summary>
        private static float PredictRangedSpread(Player player)
        {
            var weapon = player.GetCurrentWeapon();
            var attack = weapon?.m_shared?.m_attack;
            if (weapon == null || attack == null || attack.m_attackType != Attack.AttackType.Projectile)
                return -1f;

            // Dundr weapons count as crossbows here and take their multiplier from the staff
            // config instead of the bow/crossbow settings.
            var dundr = IsDundrWeapon(weapon);
            var category = dundr ? WeaponCategory.Crossbow : ClassifyWeapon(weapon);
            if (category != WeaponCategory.Bow && category != WeaponCategory.Crossbow)
                return -1f;

            // Mod multipliers apply only while gameplay is enabled, the local player is not a
            // vanilla viking and the weapon is not ignored; otherwise the vanilla spread is
            // predicted.
            var active = GcoGameplayEnabled && !LocalVanillaViking && !IsWeaponIgnored(weapon);
            // The profile scope is entered only when active; the finally block disposes whichever
            // scope this produced.
            var scope = active ? EnterWeaponProfileConfigScope(weapon) : default(WeaponProfileConfigScope);
            try
            {
                var multiplier = 1f;
                if (active && dundr)
                {
                    // Falls back to 1 when the staff has no config or no spread multiplier; any
                    // set value is clamped to 0..10.
                    multiplier = TryGetStaffConfig(weapon, out var staff) && staff.SpreadMultiplier != null
                        ? UE.Mathf.Clamp(staff.SpreadMultiplier.Value, 0f, 10f)
                        : 1f;
                }
                else if (active && IsWeaponFeatureEnabled(category, ModFeature.Spread))
                {
                    // The two bow settings multiply before clamping, so 1.5 and 2 give 3, while 4
                    // and 4 give 16 and clamp to 10.
                    multiplier = category == WeaponCategory.Bow
                        ? UE.Mathf.Clamp(BowSpreadMultiplier.Value * BowBaseSpreadMultiplier.Value, 0f, 10f)
                        : UE.Mathf.Clamp(CrossbowBaseSpreadMultiplier.Value, 0f, 10f);
                }

                // The multiplier scales only the weapon's own accuracy; ammo accuracy is added
                // below unscaled.
                var spread = attack.m_projectileAccuracy * multiplier;
                var spreadMin = attack.m_projectileAccuracyMin * multiplier;
                // Ammo without a projectile contributes nothing.
                var ammoAttack = FindReadyAmmo(player, weapon)?.m_shared.m_attack;
                if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                {
                    spread += ammoAttack.m_projectileAccuracy;
                    spreadMin += ammoAttack.m_projectileAccuracyMin;
                }

                // t = sqrt(draw) moves from spreadMin (t 0) to spread (t 1): a draw of 0.25 gives
                // t 0.5, halfway. With nothing drawn, t is 1 and the spread value is kept.
                if (attack.m_bowDraw)
                    spread = UE.Mathf.Lerp(spreadMin, spread, ArrowChargeDraw > 0f ? UE.Mathf.Pow(ArrowChargeDraw, 0.5f) : 1f);
                else if (attack.m_skillAccuracy)
                    spread = UE.Mathf.Lerp(spreadMin, spread, player.GetSkillFactor(weapon.m_shared.m_skillType));

                if (active && TryGetRangedSpreadShot(player, weapon, false, out var shotSpread, out var shotSpreadMin, out _))
                    spread = ApplyRangedSpreadShot(spread, shotSpread, shotSpreadMin);

                // Clamped at zero so a valid prediction can never collide with the -1 "no
                // prediction" result.
                return UE.Mathf.Max(0f, spread);
            }
            finally
            {
                scope.Dispose();
            }
        }

        /// <summary>
        /// Returns the equipped ammo when its type matches the weapon; otherwise the inventory is
        /// searched for that ammo type. Weapons with no ammo type get null.
        /// </summary>
        private static ItemDrop.ItemData FindReadyAmmo(Player player, ItemDrop.ItemData weapon)
        {
            var ammoType = weapon.m_shared.m_ammoType;
            if (string.IsNullOrEmpty(ammoType))
                return null;

            var ammo = player.GetAmmoItem();
            if (ammo == null || ammo.m_shared.m_ammoType != ammoType)
                return player.GetInventory()?.GetAmmoItem(ammoType, null);

            return ammo;
        }

        /// <summary>
        /// Converts the predicted spread angle into a HUD radius. RangedSpreadLocalRadius is reset
        /// to -1 first, so every early return leaves "nothing to draw".
        /// </summary>
        private static void UpdateRangedSpreadDisplay(Hud hud, Player player)
        {
            RangedSpreadLocalRadius = -1f;
            if (!RangedSpreadShown())
                return;

            var spread = PredictRangedSpread(player);
            // A negative spread skips the camera lookup, so the null check below also covers the
            // -1 case.
            var camera = spread >= 0f ? GetLockOnCamera() : null;
            var crosshair = hud.m_crosshair;
            if (camera == null || crosshair == null)
                return;

            var cameraTransform = camera.transform;
            // Two points 100 m out, one straight ahead and one rotated by the spread angle about
            // the camera's up axis; their screen distance is the spread radius in pixels.
            var ahead = cameraTransform.position + cameraTransform.forward * 100f;
            var edge = cameraTransform.position
                + UE.Quaternion.AngleAxis(UE.Mathf.Min(spread, 80f), cameraTransform.up) * cameraTransform.forward * 100f;
            var pixels = UE.Vector2.Distance(camera.WorldToScreenPoint(ahead), camera.WorldToScreenPoint(edge));
            var centre = GetLockOnCrosshairPosition(camera);
            var uiCamera = GetLockOnUiCamera(crosshair);
            var bowRing = hud.m_crosshairBow;
            var ringParent = bowRing != null ? bowRing.transform.parent as UE.RectTransform : null;
            var ringRadius = bowRing != null ? bowRing.rectTransform.rect.width * 0.5f : 0f;
            // A positive cap limits the shown radius to ringRadius * maxShown in the ring's local
            // units. With ring radius 20 and cap 3, the limit is 60; a shown 90 scales pixels by
            // 60/90.
            var maxShown = MaxSpreadShownMultiplier.Value;
            if (maxShown > 0f && ringParent != null && ringRadius > 0f)
            {
                var shown = ScreenRadiusToLocal(ringParent, uiCamera, centre, pixels);
                if (shown > ringRadius * maxShown)
                    pixels *= ringRadius * maxShown / shown;
            }

            // The radius is expressed in the crosshair parent's local units, which is how it is
            // kept for drawing.
            if (crosshair.transform.parent is UE.RectTransform crosshairParent)
                RangedSpreadLocalRadius = ScreenRadiusToLocal(crosshairParent, uiCamera, centre, pixels);

            // The ring is only scaled when it is active and has a size. With ring width 40 (radius
            // 20) and a spread of 30 local units, the scale is 1.5.
            if (BowRingShowsTrueSpread.Value && bowRing != null && bowRing.gameObject.activeSelf && ringParent != null && ringRadius > 0f)
            {
                var scale = ScreenRadiusToLocal(ringParent, uiCamera, centre, pixels) / ringRadius;
                bowRing.transform.localScale = new UE.Vector3(scale, scale, scale);
            }
        }

        /// <summary>
        /// Measures a screen length in a rect's local units by converting the centre and a point
        /// `pixels` to its right, then taking the distance between the two local points. The bool
        /// results of the conversions are not checked.
        /// </summary>
        private static float ScreenRadiusToLocal(UE.RectTransform parent, UE.Camera ui, UE.Vector2 centre, float pixels)
        {
            UE.RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, centre, ui, out var start);
            UE.RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, centre + new UE.Vector2(pixels, 0f), ui, out var end);
            return UE.Vector2.Distance(start, end);
        }

        /// <summary>
        /// Both the PvE and PvP defaults are off.
        /// </summary>
        private static bool DefaultLocalizeDodgeAndParryCalculation(bool pvp)
        {
            return false;
        }

        /// <summary>
        /// Binds the PvE and PvP entries whose bits GetLocalReachCheckBits reads.
        /// </summary>
        private void BindReachCheckConfig()
        {
            #region Localize dodge and parry calculation
            LocalizeDodgeAndParryCalculationPve = BindConfig("General", "LocalizeDodgeAndParryCalculationPve", DefaultLocalizeDodgeAndParryCalculation(false), "Host or server setting. On: when a creature run by another game hits you (tamed creatures and summons included), your game checks the hit against your body where your screen shows it, using Valheim's own hit shapes with no added margin. A swing, projectile or area that missed you there does nothing: no damage, stagger, knockback, status effect, block or parry. Hits from games without GCO stay vanilla, and nothing is checked while your Enable mod is Off. With Sync config Off the host's value still decides. Server-authoritative when Sync config is On; recommended and vanilla Off.");
            LocalizeDodgeAndParryCalculationPvp = BindConfig("General", "LocalizeDodgeAndParryCalculationPvp", DefaultLocalizeDodgeAndParryCalculation(true), "Host or server setting. On: when another player's game hits you, your game checks the hit against your body where your screen shows it, using Valheim's own hit shapes with no added margin. A swing, projectile or area that missed you there does nothing: no damage, stagger, knockback, status effect, block or parry. It favours the defender: with lag, an attacker can see a hit do nothing. Tames and summons follow the PvE row. Not checked while your Enable mod is Off. With Sync config Off the host's value still decides. Server-authoritative when Sync config is On; recommended and vanilla Off.");
            #endregion
        }

        /// <summary>
        /// Bit 1 is PvE and bit 2 is PvP: PvE only gives 1, both give 3. Unbound entries count as
        /// Off.
        /// </summary>
        private static int GetLocalReachCheckBits()
        {
            return (LocalizeDodgeAndParryCalculationPve?.Value == true ? 1 : 0)
                | (LocalizeDodgeAndParryCalculationPvp?.Value == true ? 2 : 0);
        }

        /// <summary>
        /// Own settings decide with no network, on the server, or when config sync is on; a client
        /// without sync uses the server's announced bits, which are 0 until an announcement
        /// arrives.
        /// </summary>
        private static int GetReachCheckHostBits()
        {
            var zNet = ZNet.instance;
            if (zNet == null || zNet.IsServer() || GcoConfigSyncEnabled)
                return GetLocalReachCheckBits();

            return ReachAnnouncedBits;
        }

        /// <summary>
        /// Nothing is in force when the gate patch failed or gameplay is not yet enabled, whatever
        /// the host says.
        /// </summary>
        private static int GetReachCheckInForceBits()
        {
            if (!ReachGateReady || !GcoGameplayEnabled)
                return 0;

            return GetReachCheckHostBits();
        }

        private static void SendReachCheckAnnouncement(ZRpc rpc)
        {
            rpc.Invoke(ReachCheckAnnouncementRpc, GetReachCheckAnnouncement());
        }

        /// <summary>
        /// Packs the reach bits into bits 0-1, ORs in the lag-compensation bits, and puts the ping
        /// cap at bit 4 and up. PvE on with cap 5 gives 1 | 80 = 81 before the lag bits.
        /// </summary>
        private static int GetReachCheckAnnouncement()
        {
            return GetLocalReachCheckBits()
                | GetLagCompensationAnnouncementBits()
                | (GetLocalLocalizationPingCap() << 4);
        }

        private static void RegisterReachCheckAnnouncement(ZRpc rpc)
        {
            rpc.Register<int>(ReachCheckAnnouncementRpc, ReceiveReachCheckAnnouncement);
        }

        /// <summary>
        /// Accepts announcements only on a client session and only from the sync server's RPC;
        /// anything else is ignored.
        /// </summary>
        private static void ReceiveReachCheckAnnouncement(ZRpc rpc, int bits)
        {
            if (GcoSyncModeSession == null || GcoSyncModeSession.IsServer() || rpc != GcoSyncModeServerRpc)
                return;

            // Only bits 0-1 are taken as reach bits; the full value also goes to the
            // lag-compensation handler.
            ReachAnnouncedBits = bits & 3;
            var announcedPingCap = (bits >> 4) & ReachAnnouncedCapMask;
            // A cap of 0 stays 0; any other value is clamped by ClampLocalizationPingCap.
            ReachAnnouncedPingCap = announcedPingCap == 0 ? 0 : ClampLocalizationPingCap(announcedPingCap);
            ReceiveLagCompensationAnnouncement(bits);
            ReachAnnouncementReceived = true;
        }

        /// <summary>
        /// Clears announced values and per-session counters, so a new session starts at "both Off"
        /// until the server announces again.
        /// </summary>
        private static void ResetReachCheckSession()
        {
            ReachAnnouncedBits = ReachAnnouncedPingCap = 0;
            ReachAnnouncementReceived = false;
            ReachDropped = ReachChecked = ReachSentPoseUsed = ReachUnfairNoSendTime = ReachUnfairLate = ReachUnfairPing = 0;
            ResetHitClock();
            ResetLagCompensationSession();
        }

        /// <summary>
        /// Only the server reacts, and only to the four settings carried in the announcement; it
        /// resends the announcement to every peer that has an RPC.
        /// </summary>
        private static void OnReachCheckSettingChanged(ConfigEntryBase changed)
        {
            if (changed == null || (changed != LocalizeDodgeAndParryCalculationPve && changed != LocalizeDodgeAndParryCalculationPvp && changed != LocalizationPingCap && changed != LagCompensation))
                return;
            var zNet = ZNet.instance;
            if (zNet == null || !zNet.IsServer())
                return;

            foreach (var peer in zNet.GetPeers())
            {
                if (peer?.m_rpc != null) SendReachCheckAnnouncement(peer.m_rpc);
            }
        }

        /// <summary>
        /// Publishes the in-force bits on the local player's ZDO, with bit 4 set when lag
        /// compensation is in force. A write happens only when the bits or the player change.
        /// </summary>
        private static void UpdateReachCheckFlag()
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // Forgetting the published player makes the next local player publish even if the
                // bits are equal.
                ReachZdoPublishedPlayer = null;
                return;
            }
            var bits = GetReachCheckInForceBits() | ((int)GetLagCompensationInForce() != 0 ? 4 : 0);
            if (bits == ReachZdoPublishedBits && player == ReachZdoPublishedPlayer)
                return;

            var nview = CharacterNViewRef(player);
            // Only the owner writes. Returning before the cache is updated makes the next call try
            // again.
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return;

            var zdo = nview.GetZDO();
            zdo.Set(ReachCheckZdoKey, bits);
            ReachZdoPublishedPlayer = player;
            ReachZdoPublishedBits = bits;
        }

        /// <summary>
        /// Builds six status lines: reach summary, session counters, then two ping-cap lines and
        /// two lag-compensation lines.
        /// </summary>
        private static string[] DescribeReachCheckStatus()
        {
            var inForce = GetReachCheckInForceBits();
            var host = GetReachCheckHostBits();
            string InForce(int bit) => (inForce & bit) == 0 ? "not in force" : "in force";
            string OnOff(int bit) => (host & bit) == 0 ? "Off" : "On";
            var zNet = ZNet.instance;
            // Mirrors the branches of GetReachCheckHostBits, so the text names the same source the
            // host bits came from.
            var source = zNet == null || zNet.IsServer()
                ? "this game's own settings"
                : GcoConfigSyncEnabled
                    ? "the synced settings"
                    : ReachAnnouncementReceived
                        ? "the host's announcement"
                        : "no host announcement (both Off)";
            // Suffixes explain why nothing is in force: mod disabled, waiting for host settings,
            // or missing gate or capture patches.
            var detail = (Enabled != null && !Enabled.Value ? "; Enable mod is Off, nothing is checked"
                : !GcoGameplayEnabled ? "; waiting for the host's settings, nothing is checked yet" : "")
                + (ReachGateReady ? "" : "; the reach check is unavailable on this game (see the log)")
                + (ReachCaptureReady ? "" : "; this game cannot send hit shapes (see the log)");
            var pingCap = DescribeLocalizationPingCapStatus();
            var lagComp = DescribeLagCompensationStatus();
            return new[]
            {
                "Localize dodge and parry calculation: PvE " + InForce(1) + ", PvP " + InForce(2) + "; host values PvE " + OnOff(1) + ", PvP " + OnOff(2) + " from " + source + detail + ".",
                "This session: " + ReachChecked + " hits checked, " + ReachDropped + " dropped as misses, " + ReachSentPoseUsed + " placed at the attacker's sent position because your screen showed it more than 3 m away.",
                pingCap[0],
                pingCap[1],
                lagComp[0],
                lagComp[1]
            };
        }

        /// <summary>
        /// Clears readiness flags, both stacks and the session state. ReachZdoPublishedBits is -1
        /// because computed bits are never negative, so the next UpdateReachCheckFlag always
        /// publishes.
        /// </summary>
        private static void ShutdownReachCheck()
        {
            HitClockReady = ReachCaptureReady = ReachGateReady = false;
            // Array.Clear drops the references held by old contexts, so their sources and
            // attackers are not kept alive.
            Array.Clear(ReachContexts, 0, ReachContexts.Length);
            ReachContextOverflowActive = ReachDamageDepth = ReachContextCount = 0;
            Array.Clear(ReachCloseRangeVictims, 0, ReachCloseRangeVictims.Length);
            ReachCloseRangeVictimCount = 0;
            ReachZdoPublishedPlayer = null;
            ReachZdoPublishedBits = -1;
            ResetReachCheckSession();
        }

        /// <summary>
        /// Returns the new stack index, -1 when capture is not ready or there is no attacker
        /// (nothing pushed), or -2 when the stack is full. The caller passes the result to
        /// PopReachCastContext unchanged.
        /// </summary>
        private static int PushReachCastContext(object source, Character attacker, byte kind)
        {
            if (!ReachCaptureReady || !GcoStartupComplete || attacker == null)
                return -1;
            if (ReachContextCount == ReachContexts.Length)
            {
                // Overflow is counted so each -2 pop has a matching decrement; the warning is
                // logged once per run.
                ReachContextOverflowActive++;
                if (!ReachContextOverflowReported)
                {
                    ReachContextOverflowReported = true;
                    Log.LogWarning("GCO: more than " + ReachContexts.Length + " nested hit casts; their hits are sent without a reach shape and Valheim's own hit test decides them.");
                }
                return -2;
            }

            var index = ReachContextCount++;
            ReachContexts[index] = new ReachCastContext
            {
                Source = source,
                Attacker = attacker,
                Kind = kind,
                DamageDepth = ReachDamageDepth,
                PoseRotation = UE.Quaternion.identity,
                BoxRotation = UE.Quaternion.identity
            };
            return index;
        }

        /// <summary>
        /// Pops by truncating the stack to index, so popping an outer context also clears any inner
        /// contexts still open above it. Then the close-range victim list is compacted, dropping
        /// entries that belong to removed contexts.
        /// </summary>
        private static void PopReachCastContext(int index)
        {
            if (index == -2)
            {
                if (ReachContextOverflowActive > 0) ReachContextOverflowActive--;
                return;
            }
            // -1 and stale indexes are ignored, so a pop after a failed push does nothing.
            if (index < 0 || index >= ReachContextCount)
                return;

            for (var i = index; i < ReachContextCount; i++)
                ReachContexts[i] = default(ReachCastContext);
            ReachContextCount = index;
            if (ReachCloseRangeVictimCount == 0)
                return;

            // Order-preserving compaction: victims tagged with contexts [0, 2, 1], popped at 1,
            // leave only the context-0 entry.
            var write = 0;
            for (var read = 0; read < ReachCloseRangeVictimCount; read++)
            {
                if (ReachCloseRangeContexts[read] >= index)
                    continue;

                ReachCloseRangeVictims[write] = ReachCloseRangeVictims[read];
                ReachCloseRangeContexts[write++] = ReachCloseRangeContexts[read];
            }
            for (var i = write; i < ReachCloseRangeVictimCount; i++)
                ReachCloseRangeVictims[i] = null;
            ReachCloseRangeVictimCount = write;
        }

        /// <summary>
        /// Marks a victim as hit at close range by the top melee context, but only if that context
        /// is filled and belongs to this attack. Calls are ignored when the victim list is full.
        /// </summary>
        private static void MarkReachCloseRangeHit(Attack attack, Character victim, UE.Vector3 bodyCentre)
        {
            var index = ReachContextCount - 1;
            if (index < 0 || ReachCloseRangeVictimCount == ReachCloseRangeVictims.Length)
                return;

            ref var context = ref ReachContexts[index];
            if (!context.Filled || context.Kind != 1 || context.Source != (object)attack)
                return;

            // The body centre is stored in the attacker's pose space, like the fan origin.
            context.CloseRangeCentre = UE.Quaternion.Inverse(context.PoseRotation) * (bodyCentre - context.PosePosition);
            ReachCloseRangeVictims[ReachCloseRangeVictimCount] = victim;
            ReachCloseRangeContexts[ReachCloseRangeVictimCount++] = index;
        }

        /// <summary>
        /// Linear search over the victim list; a victim counts only for the exact context index it
        /// was marked with.
        /// </summary>
        private static bool IsReachCloseRangeVictim(int contextIndex, Character victim)
        {
            for (var i = 0; i < ReachCloseRangeVictimCount; i++)
            {
                if (ReachCloseRangeContexts[i] == contextIndex && ReachCloseRangeVictims[i] == (object)victim)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the top of the stack can be open. It must not be sent yet, and its kind, source and
        /// attacker must match. The index is set even when the result is false.
        /// </summary>
        private static bool TryGetOpenReachContext(object source, byte kind, out int index)
        {
            index = ReachContextCount - 1;
            if (index < 0)
                return false;

            ref var context = ref ReachContexts[index];
            return !context.Sent
                && context.Kind == kind
                && context.Source == source
                && context.Attacker != null;
        }

        /// <summary>
        /// Installs the reach patches. The gate patch on routed RPCs needs readable hit metadata;
        /// otherwise a warning failure is recorded and ReachGateReady stays unset.
        /// ReachCaptureReady depends only on the Character.Damage patch, and the other patch
        /// results are not checked.
        /// </summary>
        private void PatchReachCheck()
        {
            var patches = typeof(ReachCheckPatches);
            const string floor = "GatePrefix";
            if (HitMetadataBindReady)
            {
                ReachGateReady = PatchExactMethod(typeof(ZNetView), "HandleRoutedRPC",
                    new[] { typeof(ZRoutedRpc.RoutedRPCData) }, floor, null, null, null, patches);
            }
            else
            {
                RecordNativePatchFailure("Localize dodge and parry calculation is off on this game: hit messages cannot be read here.", LogLevel.Warning);
            }
            ReachCaptureReady = PatchExactMethod(typeof(Character), "Damage",
                new[] { typeof(HitData) }, "DamageDepthPrefix", null, null, "DamageDepthFinalizer", patches);
            // Every cast patch pairs a push prefix with PopFinalizer. Because finalizers run even
            // when the original throws, the stack is popped on every exit.
            PatchExactMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes, "MeleePrefix", null, null, "PopFinalizer", patches);
            PatchExactMethod(typeof(Attack), "GetMeleeAttackDir",
                new[] { typeof(UE.Transform).MakeByRefType(), typeof(UE.Vector3).MakeByRefType() }, null, "MeleeDirPostfix", null, null, patches);
            PatchExactMethod(typeof(Attack), "DoAreaAttack", Type.EmptyTypes, "AreaPrefix", null, null, "PopFinalizer", patches);
            PatchExactMethod(typeof(Attack), "GetAttackOrigin", Type.EmptyTypes, null, "AreaOriginPostfix", null, null, patches);
            PatchExactMethod(typeof(Projectile), "OnHit",
                new[] { typeof(UE.Collider), typeof(UE.Vector3), typeof(bool), typeof(UE.Vector3) }, "ProjectileHitPrefix", null, null, "PopFinalizer", patches);
            PatchExactMethod(typeof(Projectile), "DoAOE",
                new[] { typeof(UE.Vector3), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }, "ProjectileBlastPrefix", null, null, "PopFinalizer", patches);
            PatchExactMethod(typeof(Aoe), "OnHit",
                new[] { typeof(UE.Collider), typeof(UE.Vector3) }, "AoeHitPrefix", null, null, "PopFinalizer", patches);
        }

        /// <summary>
        /// Fills the open melee context (kind 1) with the fan shape. Flag bits: 4 pose-local
        /// coordinates, 2 angle under 180, 1 vertical, 8 horizontal with a negative angle, 32 first
        /// hit point, 16 average hit point, 64 ray continues. Horizontal -90 with First gives
        /// 4|2|8|32 = 46.
        /// </summary>
        private static void FillReachMeleeContext(Attack attack, UE.Transform originJoint, UE.Vector3 attackDir)
        {
            if (originJoint == null || !TryGetOpenReachContext(attack, 1, out var index))
                return;

            ref var context = ref ReachContexts[index];
            var transform = context.Attacker.transform;
            var origin = originJoint.position + (UE.Vector3.up * attack.m_attackHeight) + (transform.right * attack.m_attackOffset);
            var angle = attack.m_attackAngle;
            var absoluteAngle = UE.Mathf.Abs(angle);
            // Bit 4 is set wherever this file stores Origin relative to the attacker's pose.
            byte flags = 4;
            if (absoluteAngle < 180f)
                flags |= 2;

            switch (attack.m_attackType)
            {
                case Attack.AttackType.Vertical:
                    flags |= 1;
                    break;
                case Attack.AttackType.Horizontal:
                    if (angle < 0f)
                        flags |= 8;
                    break;
                // Attack types other than vertical and horizontal are stored with a zero angle.
                default:
                    absoluteAngle = 0f;
                    break;
            }

            switch (attack.m_hitPointtype)
            {
                case Attack.HitPointType.First:
                    flags |= 32;
                    break;
                case Attack.HitPointType.Average:
                    flags |= 16;
                    // When the alternate ray patch is ready, continuation follows
                    // ShouldContinueMeleeRay instead of the weapon's hit-through-walls flag.
                    if (AlternateEnvironmentHitRayPatchReady ? ShouldContinueMeleeRay(attack, true) : attack.m_hitThroughWalls)
                        flags |= 64;
                    break;
            }
            StoreReachFanContext(ref context, transform, origin, attackDir, flags, absoluteAngle,
                attack.m_attackRange, attack.m_attackRayWidth, attack.m_attackRayWidthCharExtra,
                attack.m_attackHeightChar1, attack.m_attackHeightChar2);
        }

        /// <summary>
        /// Fills the same melee context for a direct ray, but only when its attacker is this
        /// character. Flags 36 are pose-local plus first hit, and negative angle or thickness is
        /// stored as 0.
        /// </summary>
        private static void FillReachDirectRayContext(Attack attack, Character character, UE.Vector3 origin,
            UE.Vector3 attackDir, float angle, float range, float thickness)
        {
            if (!TryGetOpenReachContext(attack, 1, out var index)
                || ReachContexts[index].Attacker != (object)character)
            {
                return;
            }
            StoreReachFanContext(ref ReachContexts[index], character.transform, origin, attackDir,
                36,
                UE.Mathf.Max(0f, angle), range, UE.Mathf.Max(0f, thickness), 0f, 0f, 0f);
        }

        /// <summary>
        /// Stores origin and direction in the root's local space. With the root at (10,0,0) and no
        /// rotation, origin (11,1,0) becomes (1,1,0).
        /// </summary>
        private static void StoreReachFanContext(ref ReachCastContext context, UE.Transform root, UE.Vector3 origin,
            UE.Vector3 attackDir, byte flags, float angle, float range, float width, float extraWidth,
            float height1, float height2)
        {
            var position = root.position;
            var rotation = root.rotation;
            var inverseRotation = UE.Quaternion.Inverse(rotation);
            context.Flags = flags;
            context.PosePosition = position;
            context.PoseRotation = rotation;
            context.Origin = inverseRotation * (origin - position);
            context.Direction = inverseRotation * attackDir;
            context.Angle = angle;
            context.Range = range;
            context.Width = width;
            context.ExtraWidth = extraWidth;
            context.Height1 = height1;
            context.Height2 = height2;
            context.Filled = true;
        }

        /// <summary>
        /// Fills the open area context (kind 2) in pose-local space. The origin is the origin
        /// transform moved up by attack height, forward by range and right by offset: range 2 and
        /// height 1 give 2 m ahead and 1 m up.
        /// </summary>
        private static void FillReachAreaContext(Attack attack, UE.Transform originTransform)
        {
            if (originTransform == null || !TryGetOpenReachContext(attack, 2, out var index))
                return;

            ref var context = ref ReachContexts[index];
            var transform = context.Attacker.transform;
            var position = transform.position;
            var rotation = transform.rotation;
            var origin = originTransform.position
                + (UE.Vector3.up * attack.m_attackHeight)
                + (transform.forward * attack.m_attackRange)
                + (transform.right * attack.m_attackOffset);

            context.Flags = 4;
            context.PosePosition = position;
            context.PoseRotation = rotation;
            context.Origin = UE.Quaternion.Inverse(rotation) * (origin - position);
            context.Width = attack.m_attackRayWidth;
            context.ExtraWidth = attack.m_attackRayWidthCharExtra;
            context.Height1 = attack.m_attackHeightChar1;
            context.Height2 = attack.m_attackHeightChar2;
            context.Filled = true;
        }

        /// <summary>
        /// Pushes a projectile context (kind 3) in world space. A near-zero velocity (squared below
        /// 0.0001) leaves it pushed but unfilled, so it must still be popped.
        /// </summary>
        private static int PushReachProjectileContext(Projectile projectile, UE.Vector3 hitPoint, bool water,
            UE.Vector3 normal)
        {
            var attacker = VanillaVikingProjectileOwnerRef(projectile);
            var index = PushReachCastContext(projectile, attacker, 3);
            if (index < 0)
                return index;

            var velocity = projectile.GetVelocity();
            if (velocity.sqrMagnitude < 0.0001f)
                return index;

            var rayRadius = projectile.m_rayRadius;
            var endPoint = hitPoint;
            // The end point moves out along the surface normal by the ray radius, except on water
            // or when there is no normal.
            if (rayRadius > 0f && !water && normal.sqrMagnitude > 0f)
                endPoint += normal * rayRadius;
            var rayLength = UE.Vector3.Distance(endPoint, projectile.m_startPoint);
            if (!projectile.m_doOwnerRaytest)
                rayLength += velocity.magnitude * UE.Time.fixedDeltaTime * 0.5f;

            ref var context = ref ReachContexts[index];
            context.Origin = endPoint;
            context.Direction = velocity;
            context.Gravity = projectile.m_gravity;
            context.Radius = rayRadius;
            // Capped at 3: a 5 m ray gives a back length of 3.
            context.BackLength = UE.Mathf.Min(3f, rayLength);
            context.Filled = true;
            return index;
        }

        /// <summary>
        /// Pushes a projectile blast (kind 6): a sphere at the hit point whose radius is the
        /// projectile's AOE value.
        /// </summary>
        private static int PushReachBlastContext(Projectile projectile, UE.Vector3 hitPoint)
        {
            var index = PushReachCastContext(projectile, VanillaVikingProjectileOwnerRef(projectile), 6);
            if (index < 0)
                return index;

            ref var context = ref ReachContexts[index];
            context.Origin = hitPoint;
            context.Radius = projectile.m_aoe;
            context.Filled = true;
            return index;
        }

        /// <summary>
        /// Pushes an Aoe context: kind 5 for a box collider, 4 for a sphere. Flag 128 marks forced
        /// forward attack force.
        /// </summary>
        private static int PushReachAoeContext(Aoe aoe)
        {
            var attacker = VanillaVikingAoeOwnerRef(aoe);
            var box = aoe.m_useCollider;
            var index = PushReachCastContext(aoe, attacker, box != null ? (byte)5 : (byte)4);
            if (index < 0)
                return index;

            ref var context = ref ReachContexts[index];
            var aoeTransform = aoe.transform;
            var worldPosition = aoeTransform.position;
            var worldRotation = aoeTransform.rotation;
            var flags = aoe.m_attackForceForward ? (byte)128 : (byte)0;
            // The push already returned -1 for a missing attacker, so the caster transform exists
            // here. Position and rotation are stored relative to the caster's pose, and bit 4 is
            // set.
            if (aoe.m_attachToCaster)
            {
                var casterTransform = attacker.transform;
                var inverseRotation = UE.Quaternion.Inverse(casterTransform.rotation);
                context.PosePosition = casterTransform.position;
                context.PoseRotation = casterTransform.rotation;
                worldPosition = inverseRotation * (worldPosition - context.PosePosition);
                worldRotation = inverseRotation * worldRotation;
                flags |= 4;
            }
            context.Flags = flags;

            context.Origin = worldPosition;
            if (box != null)
            {
                context.BoxOffset = box.center;
                context.BoxRotation = worldRotation;
                // Half extents: a box of size (4,2,6) is stored as (2,1,3).
                context.HalfSize = box.size * 0.5f;
            }
            else
            {
                context.Radius = aoe.m_radius;
            }
            context.Filled = true;
            return index;
        }
    }
}
