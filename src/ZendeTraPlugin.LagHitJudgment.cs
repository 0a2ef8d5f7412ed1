/*
 * Decides, per incoming hit, whether the local body's dodge, guard and hyperarmor state is judged
 * as the hit arrives, at the moment the sender sent it (rewound), or not at all because it came
 * too late. A hit handler pushes a frame with PushLagFrame, which calls DecideLagJudgment once per
 * hit record and caches the result on it; the patched dodge and guard checks then read the top
 * frame, and PopLagFrame closes it. The same hit clock, sender ping and ping cap also drive the
 * reach-fairness test behind client-side dodge and parry checks. The file also binds the language,
 * Dundr stagger and ping cap settings, and installs the lock-on hooks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Globalization;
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
        /// Judges a hit once per record: later calls return the cached judgment. travel is the time
        /// between the send time and now on the shared hit clock. senderLate is the part of travel
        /// beyond the sender's own ping. For example, with a 200 ms cap, travel 0.3 s and sender
        /// ping 0.05 s, senderLate is 0.25 s (250 ms, above the cap), so the hit goes on to the
        /// late and rewind checks.
        /// </summary>
        private static LagJudgment DecideLagJudgment(HitMetadataRecord record, long sender, HitData hit)
        {
            if (record.JudgmentDecided)
            {
                return record.Judgment;
            }
            // Marking the record decided with Live before any early return means a failed or
            // skipped judgment is still cached as Live, not recomputed.
            record.JudgmentDecided = true;
            record.Judgment = LagJudgment.Live;
            LagCompensationMode mode = GetLagCompensationInForce();
            if (mode == LagCompensationMode.NoCompensation)
            {
                return LagJudgment.Live;
            }
            // Without a send time, a synced clock or a remote sender (the local player's own
            // hits), there is nothing to rewind to.
            if (!record.Has(HitSections.Sent) || sender == ZNet.GetUID() || !HitClockSet)
            {
                LagJudgedLive++;
                return LagJudgment.Live;
            }
            double travel = Math.Max(0.0, HitClockNow - record.SendTime);
            record.Travel = travel;
            double senderLate = Math.Max(0.0, travel - record.SenderPing);
            int cap = GetLocalizationPingCapInForce();
            // OnlyAbovePingCap judges a hit as it arrives while your own ping and the sender's delay stay within the cap.
            if (mode == LagCompensationMode.OnlyAbovePingCap && CachedLocalPingMs <= cap && !(senderLate * 1000.0 > cap))
            {
                // Example: travel 0.15 s with sender ping 0.1 s gives 50 ms of sender delay;
                // within a 200 ms cap and with your ping under it, travel of 150 ms is also
                // within, so it counts as plain Live.
                if (travel * 1000.0 > cap)
                {
                    LagJudgedLiveSenderDelay++;
                    LogLagSenderDelay(record, hit, travel);
                }
                else
                {
                    LagJudgedLive++;
                }
                return LagJudgment.Live;
            }
            // Past 10 s the diary is not consulted. A client whose own link shows a stall judges
            // the hit TooLate; a host, or a client with no stall evidence, judges it Live and
            // blames the sender.
            if (travel > 10.0)
            {
                ZNet net = ZNet.instance;
                if (net != null && !net.IsServer() && HasOwnLinkStallEvidence(travel))
                {
                    record.Judgment = LagJudgment.TooLate;
                    LagJudgedTooLate++;
                    LogLagTooLate(hit, travel);
                    return LagJudgment.TooLate;
                }
                LagJudgedLiveSenderDelay++;
                LogLagSenderDelay(record, hit, travel);
                return LagJudgment.Live;
            }
            // The rewind target is the local realtime clock minus travel. For example, travel 0.2
            // s at realtime 100.0 gives a target of 99.8, looked up in LagDiary.
            double target = Time.realtimeSinceStartupAsDouble - travel;
            int sampleIndex;
            // No diary sample covers the target time, so the hit falls back to being judged as it
            // arrives.
            if (!TryFindLagSampleIndex(target, out sampleIndex))
            {
                LagJudgedLive++;
                return LagJudgment.Live;
            }
            record.Judgment = LagJudgment.Rewound;
            record.JudgmentTarget = target;
            // The sample is copied into the record so later reads of this hit don't depend on the
            // diary slot, which may be overwritten.
            record.JudgedSample = LagDiary[sampleIndex];
            LagJudgedRewound++;
            LogLagRewound(record, hit, travel, cap);
            return LagJudgment.Rewound;
        }

        private static void LogLagRewound(HitMetadataRecord record, HitData hit, double travel, int cap)
        {
            if (!ShouldLogDebug("HitRays", "lag-judged", 0.25f))
            {
                return;
            }
            ref LagSample judged = ref record.JudgedSample;
            // A parry window is reported when the rewound sample was blocking and had started
            // blocking less than 0.25 s before the target. A NaN BlockStart means no start time
            // was recorded.
            bool parryWindow = judged.Blocking && !double.IsNaN(judged.BlockStart) && record.JudgmentTarget - judged.BlockStart < 0.25;
            WriteDebugEvent("HitRays", "Lag compensation judged a " + LagHitKind(hit) + " hit by " + SafeName(hit?.GetAttacker()) + " at its send time, " + travel.ToString("0.00", CultureInfo.InvariantCulture) + " s ago (your ping " + CachedLocalPingMs.ToString(CultureInfo.InvariantCulture) + " ms, cap " + cap.ToString(CultureInfo.InvariantCulture) + " ms): roll " + YesNo(judged.DodgeInvincible) + ", guard " + YesNo(judged.Blocking) + ", parry window " + YesNo(parryWindow) + ", hyperarmor " + YesNo(judged.HyperArmor) + ".");
        }

        private static void LogLagTooLate(HitData hit, double travel)
        {
            if (ShouldLogDebug("HitRays", "lag-too-late", 0.25f))
            {
                WriteDebugEvent("HitRays", "Lag compensation: a " + LagHitKind(hit) + " hit by " + SafeName(hit?.GetAttacker()) + " came " + travel.ToString("0.0", CultureInfo.InvariantCulture) + " s late while your connection was stopped, too late to judge: it lands with no dodge, guard or hyperarmor.");
            }
        }

        private static void LogLagSenderDelay(HitMetadataRecord record, HitData hit, double travel)
        {
            if (ShouldLogDebug("HitRays", "lag-sender", 0.25f))
            {
                // SenderPing is in seconds; multiplying by 1000 gives whole milliseconds for the
                // message.
                WriteDebugEvent("HitRays", "Lag compensation: a " + LagHitKind(hit) + " hit by " + SafeName(hit?.GetAttacker()) + " came " + travel.ToString("0.00", CultureInfo.InvariantCulture) + " s late, the delay was theirs (their ping " + Mathf.RoundToInt(record.SenderPing * 1000.0f).ToString(CultureInfo.InvariantCulture) + " ms): judged as it arrived.");
            }
        }

        private static string LagHitKind(HitData hit)
        {
            return UsesPlayerCombatRules(hit?.GetAttacker()) ? "PvP" : "PvE";
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }

        /// <summary>
        /// Opens one lag frame for a hit on victim. The using block disposes diaryScope on every
        /// exit path, including the early returns. Once any frame is open, each nested hit pushes
        /// its own frame, even on a body this game doesn't own, so its PopLagFrame has a match.
        /// </summary>
        private static void PushLagFrame(Character victim, long sender, HitData hit, HitMetadataRecord record)
        {
            bool owns = IsGcoPlayerCombatOwner(victim);
            using (FallenLagDiaryScope diaryScope = new FallenLagDiaryScope(victim))
            {
                if (LagFrameCount == 0 && (!owns || GetLagCompensationInForce() == LagCompensationMode.NoCompensation))
                {
                    // No frame to open: a body this game does not own, or Lag compensation is off.
                    return;
                }
                // LagFrames is a fixed-size stack. When it is full the hit gets no frame and is
                // reported once.
                if (LagFrameCount == LagFrames.Length)
                {
                    ReportLagFrameOverflow();
                    return;
                }
                LagJudgment judgment = LagJudgment.Live;
                // Without a hit record, an owned body is still counted as judged Live while
                // compensation is on.
                if (owns && record != null)
                {
                    judgment = DecideLagJudgment(record, sender, hit);
                }
                else if (owns && GetLagCompensationInForce() != LagCompensationMode.NoCompensation)
                {
                    LagJudgedLive++;
                }

                ref LagFrame frame = ref LagFrames[LagFrameCount++];
                frame.Hit = hit;
                frame.Victim = victim;
                frame.Judgment = judgment;
                // Only DecideLagJudgment returns Rewound, and it needs a non-null record, so
                // record is set here.
                if (frame.Judgment == LagJudgment.Rewound)
                {
                    frame.Target = record.JudgmentTarget;
                    frame.Sample = record.JudgedSample;
                }
                else
                {
                    // Non-rewound frames are reset, so stale target and sample values from an
                    // earlier use of this slot are never read.
                    frame.Target = 0.0;
                    frame.Sample = default(LagSample);
                }
            }
        }

        private static void ReportLagFrameOverflow()
        {
            // The overflow warning is logged at most once until ShutdownLagCompensation clears the
            // flag.
            if (LagFrameOverflowReported)
            {
                return;
            }
            LagFrameOverflowReported = true;
            Log.LogWarning("GCO: more than " + LagFrames.Length.ToString(CultureInfo.InvariantCulture) + " nested hits; Lag compensation judges the deeper ones as they arrive.");
        }

        /// <summary>
        /// Searches from the top of the stack for this exact hit object, then clears that frame and
        /// every frame above it. For example, with three frames and the hit at index 1, slots 1 and
        /// 2 are cleared and the count becomes 1. A hit with no frame leaves the stack unchanged.
        /// </summary>
        private static void PopLagFrame(HitData hit)
        {
            for (int index = LagFrameCount - 1; index >= 0; index--)
            {
                if (ReferenceEquals(LagFrames[index].Hit, hit))
                {
                    for (int shift = index; shift < LagFrameCount; shift++)
                    {
                        LagFrames[shift] = default(LagFrame);
                    }
                    LagFrameCount = index;
                    return;
                }
            }
        }

        private void PatchLagCompensation()
        {
            // Ready stays false on every failure path, so the patches and the status text treat
            // compensation as unavailable unless all steps below succeed.
            LagCompensationReady = false;
            if (!HitMetadataBindReady || !HitClockReady)
            {
                RecordNativePatchFailure("Lag compensation is off on this game: " + (HitMetadataBindReady ? "the hit clock is off." : "hit messages cannot be read here."), LogLevel.Warning);
                return;
            }
            // Uses a non-short-circuit & so all three hooks are attempted even if an earlier one
            // fails.
            bool everything = PatchExactMethod(typeof(Player), "IsDodgeInvincible", Type.EmptyTypes, null, nameof(LagCompensationPatches.IsDodgeInvinciblePostfix), null, null, typeof(LagCompensationPatches))
                & PatchExactMethod(typeof(Humanoid), "IsBlocking", Type.EmptyTypes, null, nameof(LagCompensationPatches.IsBlockingPostfix), null, null, typeof(LagCompensationPatches))
                & PatchExactMethod(typeof(Humanoid), "BlockAttack", new[] { typeof(HitData), typeof(Character) }, nameof(LagCompensationPatches.BlockAttackPrefix), nameof(LagCompensationPatches.BlockAttackPostfix), null, nameof(LagCompensationPatches.BlockAttackFinalizer), typeof(LagCompensationPatches));
            if (!everything)
            {
                RecordNativePatchFailure("Lag compensation is off on this game: its dodge or guard hooks could not be installed, so every hit on you is judged as it arrives.", LogLevel.Warning);
                return;
            }
            // The Character override is patched separately, after the required hooks. If it fails,
            // the method returns with Ready still false.
            if (!PatchExactMethod(typeof(Character), "IsDodgeInvincible", Type.EmptyTypes, null, nameof(LagCompensationPatches.IsDodgeInvinciblePostfix), null, null, typeof(LagCompensationPatches)))
            {
                return;
            }
            // The diary is allocated once and kept if patching runs again.
            if (LagDiary == null)
            {
                LagDiary = new LagSample[LagDiaryCapacity];
            }
            ResolveLagRecvPackages(() => NativeMemberLookup.FieldRef<ZRpc, int>("m_recvPackages"), "m_recvPackages");
            LagCompensationReady = true;
        }

        /// <summary>
        /// Looks up the optional receive-package counter field. Any entries the lookup adds to
        /// NativeMemberLookup.Missing are removed again, so this field is reported only through the
        /// dedicated warning below and not in the general missing-member list. A null result with
        /// no new entries is treated the same way.
        /// </summary>
        private static void ResolveLagRecvPackages(Func<AccessTools.FieldRef<ZRpc, int>> lookup, string field)
        {
            int missing = NativeMemberLookup.Missing.Count;
            LagRecvPackagesRef = lookup();
            if (NativeMemberLookup.Missing.Count == missing && LagRecvPackagesRef != null)
            {
                return;
            }
            if (NativeMemberLookup.Missing.Count > missing)
            {
                NativeMemberLookup.Missing.RemoveRange(missing, NativeMemberLookup.Missing.Count - missing);
            }
            LagRecvPackagesRef = null;
            RecordNativePatchFailure("Lag compensation: Valheim's ZRpc." + field + " is missing, so a hit more than 10 s late always counts as it arrives on this game.", LogLevel.Warning);
        }

        /// <summary>
        /// Compares components exactly, with no tolerance, unlike Unity's Vector3 == operator.
        /// </summary>
        private static bool SameLagVector(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        private void PatchFgnLagFairDodge()
        {
            PatchFgnLagFairDodge(FindFgnLagFairDodge());
        }

        /// <summary>
        /// Returns the first loaded assembly that defines the type named by FgnLagFairDodgeType.
        /// GetType is called without throwing on a miss, and the catch skips assemblies whose type
        /// lookup throws anyway.
        /// </summary>
        private static Type FindFgnLagFairDodge()
        {
            Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
            for (int index = 0; index < loaded.Length; index++)
            {
                Type type;
                try
                {
                    type = loaded[index].GetType(FgnLagFairDodgeType, false);
                }
                catch
                {
                    type = null;
                }
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        /// <summary>
        /// LagFgnHooked makes repeated calls a no-op after one success. The prefix is applied only
        /// when Forgive has the exact shape it expects: static, returning bool, taking (Character,
        /// HitData).
        /// </summary>
        private void PatchFgnLagFairDodge(Type type)
        {
            if (LagFgnHooked || type == null)
            {
                return;
            }
            MethodInfo forgive = AccessTools.DeclaredMethod(type, "Forgive", new[] { typeof(Character), typeof(HitData) });
            if (forgive == null || !forgive.IsStatic || forgive.ReturnType != typeof(bool) || !ApplyHarmonyPatch(forgive, new HarmonyMethod(typeof(LagCompensationPatches), nameof(LagCompensationPatches.FgnForgivePrefix)), null, null, null))
            {
                RecordNativePatchFailure("FiresGhettoNetworking compatibility: its LagFairDodge.Forgive has changed; its PvP Lag-Fair Dodge stays as FGN wrote it, whatever When stacking fails says.", LogLevel.Warning);
                return;
            }
            LagFgnHooked = true;
            Log.LogInfo("FiresGhettoNetworking compatibility: When stacking fails decides its PvP Lag-Fair Dodge on hits Lag compensation judges late (Retreat keeps FGN's rule).");
        }

        /// <summary>
        /// Clears per-session counters, the diary, its player and link-silence state, but keeps the
        /// installed hooks and LagCompensationReady.
        /// </summary>
        private static void ResetLagCompensationSession()
        {
            LagAnnouncedMode = LagCompensationMode.NoCompensation;
            LagJudgedLiveSenderDelay = LagJudgedLive = LagJudgedTooLate = LagJudgedRewound = 0;
            ClearLagDiary();
            LagDiaryPlayer = null;
            ResetLagLinkSilence();
        }

        /// <summary>
        /// Builds two status lines. The source of the host mode is chosen in order: no session or
        /// hosting uses local settings, then synced settings, then a received host announcement,
        /// else NoCompensation.
        /// </summary>
        private static string[] DescribeLagCompensationStatus()
        {
            ZNet server = ZNet.instance;
            string source = server == null || server.IsServer() ? "this game's own settings" : GcoConfigSyncEnabled ? "the synced settings" : ReachAnnouncementReceived ? "the host's announcement" : "no host announcement (NoCompensation)";
            string ping = server == null ? "0 ms (no session)" : server.IsServer() ? "0 ms (this game hosts)" : CachedLocalPingMs.ToString(CultureInfo.InvariantCulture) + " ms";
            string reason = !LagCompensationReady ? "; unavailable on this game (see the log)" : Enabled != null && !Enabled.Value ? "; Enable mod is Off, every hit is judged as it arrives" : "";
            return new[]
            {
                "Lag compensation: " + GetLagCompensationInForce() + " in force (host value " + GetLagCompensationHostMode() + " from " + source + "); ping cap " + GetLocalizationPingCapInForce().ToString(CultureInfo.InvariantCulture) + " ms; your ping " + ping + "; hit clock " + (HitClockSet ? "synced" : "not synced yet") + reason + ".",
                "This session: " + LagJudgedRewound + " hits judged at their send time, " + LagJudgedTooLate + " too late to judge, " + LagJudgedLive + " judged as they arrived, " + LagJudgedLiveSenderDelay + " judged as they arrived because the delay was the sender's."
            };
        }

        /// <summary>
        /// Goes beyond the session reset. It also empties the frame stack, rearms the overflow
        /// warning and forgets the field ref and the hook flag, so PatchLagCompensation and
        /// PatchFgnLagFairDodge can set them again.
        /// </summary>
        private static void ShutdownLagCompensation()
        {
            LagCompensationReady = false;
            ResetLagCompensationSession();
            Array.Clear(LagFrames, 0, LagFrames.Length);
            LagFrameCount = 0;
            LagFrameOverflowReported = false;
            LagRecvPackagesRef = null;
            LagFgnHooked = false;
        }

        private void BindLanguageConfig()
        {
            LanguageSetting = BindConfig("General", "Language", GcoLanguageSetting.Auto,
                "Language of GCO's own text: this menu (descriptions, notes and YAML editor included), GCO's HUD messages, the item tooltip lines GCO adds and the sync error popup. Auto follows Valheim: Simplified Chinese when Valheim's language is Chinese, else English (Traditional Chinese too). Console commands and replies, the config file, Configuration Manager (F1) and chat stay English. In either Chinese, Valheim's own backstab bonus on item tooltips is always renamed to sneak attack, since GCO's Chinese uses its old name for flank damage. Local preference; rulesets and server sync do not change it.");
            // Routes GcoText's warnings and info to this plugin's log. Missing-text notes go to
            // the Configuration debug channel only when it is on, and MissEnabled lets GcoText
            // check that before building a message.
            GcoText.Warn = message => Log.LogWarning(message);
            GcoText.Info = message => Log.LogInfo(message);
            GcoText.Miss = message =>
            {
                if (IsDebugLogChannelEnabled("Configuration"))
                {
                    WriteDebugEvent("Configuration", message);
                }
            };
            GcoText.MissEnabled = () => IsDebugLogChannelEnabled("Configuration");
            // Applied once at bind time; OnLanguageConfigChanged reapplies it when this entry
            // changes.
            GcoText.SetSetting(LanguageSetting.Value);
        }

        private static void OnLanguageConfigChanged(ConfigEntryBase changed)
        {
            if (changed == LanguageSetting)
            {
                GcoText.SetSetting(LanguageSetting.Value);
            }
        }

        internal static string CategoryDisplayName(WeaponCategory category)
        {
            if (!GcoText.Chinese)
            {
                switch (category)
                {
                    case WeaponCategory.OneHandedSword: return "1H Swords";
                    case WeaponCategory.TwoHandedSword: return "2H Swords";
                    case WeaponCategory.Club: return "Clubs & Maces";
                    case WeaponCategory.OneHandedAxe: return "1H Axes";
                    case WeaponCategory.TwoHandedAxe: return "2H Axes";
                    case WeaponCategory.Knife: return "Knives";
                    case WeaponCategory.Spear: return "Spears";
                    case WeaponCategory.Atgeir: return "Atgeirs";
                    case WeaponCategory.Sledge: return "Sledges";
                    case WeaponCategory.SledgeAlt: return "Sledges (Alt Moveset)";
                    case WeaponCategory.SpearAlt: return "Spears (Alt Moveset)";
                    case WeaponCategory.Pickaxe: return "Pickaxes";
                    case WeaponCategory.DualAxes: return "Dual Axes";
                    case WeaponCategory.DualKnives: return "Dual Knives";
                    case WeaponCategory.DualWieldAxes: return "[SDW] Axes";
                    case WeaponCategory.DualWieldSwords: return "[SDW] Swords";
                    case WeaponCategory.DualWieldDaggers: return "[SDW] Daggers";
                    case WeaponCategory.DualWieldClubs: return "[SDW] Clubs";
                    case WeaponCategory.Bow: return "Bows";
                    case WeaponCategory.Crossbow: return "Crossbows";
                    case WeaponCategory.GrapplingHook: return "Grappling Hook";
                    case WeaponCategory.Unarmed: return "Fists";
                    case WeaponCategory.Other: return "Other Weapons";
                    case WeaponCategory.Magic: return "Magic";
                    default: return category.ToString();
                }
            }

            // YamlWeaponCategory values sit one above WeaponCategory. For example, a category with
            // value 0 maps to YAML value 1. A value with no YAML member falls back to the
            // WeaponCategory name, and the name is then translated through the choice table.
            int yaml = (int)category + 1;
            string name = Enum.IsDefined(typeof(YamlWeaponCategory), yaml) ? ((YamlWeaponCategory)yaml).ToString() : category.ToString();
            return GcoText.T("choice", name);
        }

        // ----- System and miscellaneous configuration helpers -----------------------------------

        private static float DefaultDundrPvpStaggerDuration(bool recommended)
        {
            return recommended ? 0.5f : 0.0f;
        }

        private void BindDundrPvpStaggerDuration()
        {
            DundrPvpStaggerDurationSeconds = BindConfig(
                StaffSection("StaffLightning"),
                "PvpStaggerDurationSeconds",
                DefaultDundrPvpStaggerDuration(true),
                "PvP stagger animation duration when Dundr's own hit fills a player or PvP test dummy's stagger bar. 0 disables its PvP stagger damage. Uses the staff that fired the hit, including pellets still in flight after switching weapons. Independent of PvP stagger power; other staffs and summons are unchanged. Read live, including weapon YAML. Server-authoritative when Sync config is On; recommended 0.5 seconds, vanilla 0.",
                new AcceptableValueRange<float>(0.0f, 10.0f));
            // Any feature reset set that already includes the Dundr staff's PvP stagger multiplier
            // also gets the duration entry, so resetting that feature resets both.
            ConfigEntry<float> gate = StaffConfigs["StaffLightning"].PvpStaggerMultiplier;
            foreach (HashSet<ConfigEntryBase> targets in WeaponFeatureResetTargets.Values)
            {
                if (gate != null && targets.Contains(gate))
                {
                    targets.Add(DundrPvpStaggerDurationSeconds);
                }
            }
        }

        private static void ResetDundrPvpStaggerDuration(bool recommended)
        {
            if (DundrPvpStaggerDurationSeconds != null)
            {
                DundrPvpStaggerDurationSeconds.Value = DefaultDundrPvpStaggerDuration(recommended);
            }
        }

        private static float GetStaffPvpStaggerDuration(StaffConfig staff, float fallback)
        {
            // Clamps to 0 to 10 s again at read time, for a value that reaches the entry outside
            // its acceptable range. Every other staff gets the caller's fallback.
            return staff.PrefabName == "StaffLightning" && DundrPvpStaggerDurationSeconds != null ? Mathf.Clamp(DundrPvpStaggerDurationSeconds.Value, 0.0f, 10.0f) : fallback;
        }

        private static float DefaultGooSledgeStaggerPower()
        {
            return 1.0f;
        }

        private static float DefaultGooJumpAttackHitRayStartHeight()
        {
            return 0.8f;
        }

        private static int DefaultLocalizationPingCap()
        {
            return VanillaLocalizationPingCap;
        }

        private ConfigEntry<int> BindLocalizationPingCapConfig()
        {
            return BindConfig(
                "General",
                "LocalizationPingCap",
                DefaultLocalizationPingCap(),
                "Host or server setting, in milliseconds, for both Client-side dodge and parry checks rows. Your game checks a hit against your body only while your connection is fair: your ping at or below this cap, and that hit reaching you within it. Above it, or for a hit sent late by a connection cut, your game leaves the hit to the attacker's game, as in Valheim, so cutting your connection to escape hits gains nothing. Hits from older builds are not checked either. With Sync config Off the host's value still decides. Server-authoritative when Sync config is On; recommended and vanilla " + VanillaLocalizationPingCap + ".",
                new AcceptableValueRange<int>(LocalizationPingCapMinimum, LocalizationPingCapMaximum));
        }

        private static int ClampLocalizationPingCap(int milliseconds)
        {
            return Mathf.Clamp(milliseconds, LocalizationPingCapMinimum, LocalizationPingCapMaximum);
        }

        private static int GetLocalLocalizationPingCap()
        {
            return ClampLocalizationPingCap(LocalizationPingCap?.Value ?? VanillaLocalizationPingCap);
        }

        private static int GetLocalizationPingCapInForce()
        {
            ZNet server = ZNet.instance;
            // No session, hosting or synced config uses the local cap. A client without sync uses
            // the host's announced cap when it is positive, else the vanilla cap.
            return server == null || server.IsServer() || GcoConfigSyncEnabled ? GetLocalLocalizationPingCap() : ReachAnnouncedPingCap > 0 ? ReachAnnouncedPingCap : VanillaLocalizationPingCap;
        }

        /// <summary>
        /// The checks run in a fixed order: send time, clock sync, your ping, then travel. travel
        /// is computed only when the first three pass and is otherwise 0. Example: a 150 ms cap and
        /// travel 0.16 s give 160 ms, so the hit is LateHit.
        /// </summary>
        private static ReachFairness JudgeReachFairness(HitMetadataRecord record, int capMs, out double travel)
        {
            travel = 0.0;
            if (!record.Has(HitSections.Sent))
            {
                return ReachFairness.NoSendTime;
            }
            if (!HitClockSet)
            {
                return ReachFairness.ClockNotSynced;
            }
            if (CachedLocalPingMs > capMs)
            {
                return ReachFairness.PingAboveCap;
            }
            travel = Math.Max(0.0, HitClockNow - record.SendTime);
            return travel * 1000.0 > capMs ? ReachFairness.LateHit : ReachFairness.Fair;
        }

        /// <summary>
        /// Counts each unfair hit by reason. ClockNotSynced and NoSendTime both go to
        /// ReachUnfairNoSendTime, matching the status text. bit 2 is labelled PvP in the log.
        /// </summary>
        private static bool IsReachHitFair(HitMetadataRecord record, Character attacker, int bit)
        {
            int capMs = GetLocalizationPingCapInForce();
            double travel;
            ReachFairness fairness = JudgeReachFairness(record, capMs, out travel);
            if (fairness == ReachFairness.Fair)
            {
                return true;
            }
            if (fairness == ReachFairness.PingAboveCap)
            {
                ++ReachUnfairPing;
            }
            else if (fairness == ReachFairness.LateHit)
            {
                ++ReachUnfairLate;
            }
            else
            {
                ++ReachUnfairNoSendTime;
            }
            if (ShouldLogDebug("HitRays", "reach-unfair", 0.25f))
            {
                WriteDebugEvent("HitRays", "Localize dodge and parry calculation left a " + (bit == 2 ? "PvP" : "PvE") + " hit by " + SafeName(attacker) + " to the attacker's game: " + DescribeReachFairness(fairness, capMs, travel) + ".");
            }
            return false;
        }

        private static string DescribeReachFairness(ReachFairness fairness, int cap, double travel)
        {
            switch (fairness)
            {
                case ReachFairness.PingAboveCap:
                    return "your ping " + CachedLocalPingMs.ToString(CultureInfo.InvariantCulture) + " ms is above the " + cap.ToString(CultureInfo.InvariantCulture) + " ms ping cap";
                case ReachFairness.LateHit:
                    return "it reached you " + travel.ToString("0.00", CultureInfo.InvariantCulture) + " s after it was sent, over the " + cap.ToString(CultureInfo.InvariantCulture) + " ms ping cap";
                case ReachFairness.ClockNotSynced:
                    return "your game's hit clock has not synced with the server yet";
                default:
                    return "it carried no send time (an older build)";
            }
        }

        /// <summary>
        /// The ping source notes whether CachedLocalPingMs came from GCO's echo or from the
        /// platform.
        /// </summary>
        private static string[] DescribeLocalizationPingCapStatus()
        {
            ZNet server = ZNet.instance;
            string source = server == null || server.IsServer() ? "this game's own settings" : GcoConfigSyncEnabled ? "the synced settings" : ReachAnnouncedPingCap > 0 ? "the host's announcement" : "no host announcement (the vanilla " + VanillaLocalizationPingCap + " ms)";
            string ping = server == null ? "0 ms (no session)" : server.IsServer() ? "0 ms (this game hosts)" : CachedLocalPingMs.ToString(CultureInfo.InvariantCulture) + " ms (" + (HitClockPingFromEcho ? "GCO's echo" : "Steam") + ")";
            return new[]
            {
                "Localization ping cap: " + GetLocalizationPingCapInForce().ToString(CultureInfo.InvariantCulture) + " ms from " + source + "; your ping " + ping + "; hit clock " + (HitClockSet ? "synced" : HitClockReady ? "not synced yet" : "unavailable on this game (see the log)") + ".",
                "This session: " + ReachUnfairPing + " hits not checked because your ping was above the cap, " + ReachUnfairLate + " because they took longer than the cap to reach you, " + ReachUnfairNoSendTime + " because they carried no send time."
            };
        }

        private void PatchLockOn()
        {
            // The crosshair hook goes in before member resolution, so it stays installed even when
            // the lock-on members can't be resolved and the other hooks are skipped.
            PatchExactMethod(typeof(Hud), "UpdateCrosshair", new[] { typeof(Player), typeof(float) }, nameof(RangedCrosshairPrefix), nameof(LockOnCrosshairPostfix));
            if (!ResolveLockOnMembers())
            {
                return;
            }
            ResolveLockOnDropCompensationMembers();
            PatchExactMethod(typeof(Character), "UpdateWalking", new[] { typeof(float) }, null, null, nameof(LockOnRunMovementTranspiler));
            PatchExactMethod(typeof(Character), "UpdateRotation", new[] { typeof(float), typeof(float), typeof(bool) }, null, null, nameof(LockOnRotationTranspiler));
            PatchExactMethod(typeof(Attack), "GetMeleeAttackDir", new[] { typeof(Transform).MakeByRefType(), typeof(Vector3).MakeByRefType() }, null, null, nameof(LockOnMeleeAimTranspiler));
            PatchExactMethod(typeof(Attack), "GetProjectileSpawnPoint", new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() }, null, null, nameof(LockOnProjectileAimTranspiler));
            PatchExactMethod(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) }, nameof(LockOnCameraPrefix), nameof(LockOnCameraPostfix));
            PatchExactMethod(typeof(PlayerController), "LateUpdate", Type.EmptyTypes, null, null, nameof(LockOnCameraInputTranspiler));
            PatchPostfix(typeof(Player), "AlwaysRotateCamera", Type.EmptyTypes, nameof(LockOnAttackRotationPostfix));
            PatchExactMethod(typeof(Character), "OnDeath", Type.EmptyTypes, nameof(LockOnTargetDeathPrefix));
            PatchPostfix(typeof(EnemyHud), "TestShow", new[] { typeof(Character), typeof(bool) }, nameof(LockOnEnemyHudTestShowPostfix));
            PatchExactMethod(typeof(EnemyHud), "UpdateHuds", new[] { typeof(Player), typeof(Sadle), typeof(float) }, nameof(LockOnEnemyHudUpdatePrefix));
        }

        /// <summary>
        /// Turns toward the target's bounds center only for a Player while turn-toward or lock-on
        /// attack is active and the target resolves. Otherwise the caller's rotation is kept.
        /// </summary>
        private static Quaternion ResolveLockOnDesiredRotation(Quaternion desired, Character character)
        {
            if (LockOnTarget == null)
            {
                return desired;
            }
            Player player = character as Player;
            if (player == null || !IsLockOnTurnTowardTargetActive(player) && !IsLockOnAttackActive(player) || !TryGetLockOnTarget(player, null, out Bounds bounds))
            {
                return desired;
            }
            Vector3 toward = bounds.center - player.GetCenterPoint();
            // Dropping the height keeps the rotation level, so a target above or below doesn't
            // tilt the body.
            toward.y = 0.0f;
            // A near-zero flat offset (under 0.01 m) would give LookRotation no usable direction,
            // so the desired rotation is kept.
            return toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward) : desired;
        }
    }
}
