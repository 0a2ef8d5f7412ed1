/*
 * Lets projectiles fired by the local player alert or unsettle nearby enemies where they land, and
 * adds skill-scaled spread penalties to bow and crossbow shots. A landing goes from
 * OnProjectileLanded to AlertEnemiesNearLanding, which either writes suspicion straight into
 * MonsterAI fields it owns or sends an RPC to the peer that owns the creature; a shared ring
 * buffer of recent sends throttles both the routed RPC and the game's own RPC. For spread,
 * RecordRangedSpreadPenalty stores a floor and multiplier per Attack in RangedSpreadShots. The
 * transpiler makes Attack.FireProjectileBurst pass its spread local through
 * ApplyRangedSpreadPenalty, which reads that stored entry. The config binding and reset methods
 * supply the values the spread math reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using Type = System.Type;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Setup comes in two parts. The landing alert needs only the m_didHit accessor and the OnHit
	/// patch. Suspicious mode also needs four MonsterAI field accessors and the ZNet.Awake hook
	/// that registers the receiving RPC. Because of the &amp;&amp;, a patch is attempted only after
	/// its fields resolve. If only the second part fails, the landing alert still works and
	/// OnProjectileLanded skips Suspicious mode.
	/// </summary>
	private void PatchProjectileLandingAlerts()
		{
		ProjectileLandingAlertsAvailable = TryResolveFeature("Projectile landings alert enemies", () =>
		{
			ProjectileDidHitRef = NativeMemberLookup.FieldRef<Projectile, bool>("m_didHit");
		}) && PatchExactMethod(typeof(Projectile), "OnHit", new[] { typeof(Collider), typeof(Vector3), typeof(bool), typeof(Vector3) }, "Prefix", "Postfix", null, null, typeof(ProjectileLandingPatches));
		ProjectileLandingSuspicionAvailable = TryResolveFeature("Projectile landings alert enemies, Suspicious", () =>
		{
			MonsterAITargetCreatureRef = NativeMemberLookup.FieldRef<MonsterAI, Character>("m_targetCreature");
			MonsterAILastKnownTargetPosRef = NativeMemberLookup.FieldRef<MonsterAI, Vector3>("m_lastKnownTargetPos");
			MonsterAIBeenAtLastPosRef = NativeMemberLookup.FieldRef<MonsterAI, bool>("m_beenAtLastPos");
			MonsterAITimeSinceSensedTargetRef = NativeMemberLookup.FieldRef<MonsterAI, float>("m_timeSinceSensedTargetCreature");
		}) && PatchExactMethod(typeof(ZNet), "Awake", Type.EmptyTypes, null, "ZNetAwakeProjectileLandingRpcPostfix");
	}

	/// <summary>
	/// True only when a mode other than NoEffect is set, the projectile belongs to the local
	/// player, and it has not already registered a hit. A landing is therefore handled on the
	/// shooter's own client and counted once.
	/// </summary>
	private static bool IsArmedForProjectileLanding(Projectile projectile)
	{
		if ((ProjectileLandingAlertModeConfig?.Value ?? ProjectileLandingAlertMode.NoEffect) != ProjectileLandingAlertMode.NoEffect && projectile != null && VanillaVikingProjectileOwnerRef(projectile) is Player player && player == Player.m_localPlayer)
		{
			return !ProjectileDidHitRef(projectile);
		}

		return false;
	}

	private static void OnProjectileLanded(Projectile projectile, Vector3 point, Vector3 noiseCenter, float hitNoise)
	{
		// Needs weapon modifiers on, the stealth feature toggle on, and a Player as the
		// projectile's owner; anything else gives no alert.
		if (!WeaponModifiersActive || !TryGetFeatureGlobalToggle(ModFeature.StealthAttributes, out ConfigEntry<bool> toggle) || !toggle.Value || !(VanillaVikingProjectileOwnerRef(projectile) is Player player))
		{
			return;
		}

		// Stays null when the projectile carries no weapon data; IsExplosiveProjectileLanding then
		// decides from the projectile's own area impact alone.
		WeaponCategory? category = default;
		if (ProfileProjectileWeaponRef(projectile)?.m_shared is { } shared)
		{
			// Fishing rod casts and ignored weapons never alert anything.
			if (shared.m_animationState == ItemData.AnimationState.FishingRod || IsWeaponIgnored(ProfileProjectileWeaponRef(projectile)))
			{
				return;
			}

			WeaponCategory weaponCategory = ClassifyWeapon(ProfileProjectileWeaponRef(projectile));
			if (!IsWeaponFeatureEnabled(weaponCategory, ModFeature.StealthAttributes))
			{
				return;
			}

			category = weaponCategory;
		}

		// A bomb item counts only when its weapon is classified as Other; other categories rely on
		// the area-impact check.
		bool explosive = IsExplosiveProjectileLanding(category, category.GetValueOrDefault() == WeaponCategory.Other && IsBombItem(ProfileProjectileWeaponRef(projectile)), projectile);
		// A missing config entry gives radius 0, which returns just below.
		float radius = explosive ? ExplosiveProjectileAlertRadiusMeters?.Value ?? 0f : StraightProjectileAlertRadiusMeters?.Value ?? 0f;
		// Written as !(radius > 0f) so that a NaN radius is rejected along with zero and negative
		// values.
		if (!(radius > 0f))
		{
			return;
		}

		// Capped at 100 m. The 110 m ReceiveSlack in ReceiveProjectileLanding keeps a margin above
		// this cap.
		if (radius > 100f)
		{
			radius = 100f;
		}

		ProjectileLandingAlertMode mode = (ProjectileLandingAlertMode)(ProjectileLandingAlertModeConfig?.Value ?? ProjectileLandingAlertMode.NoEffect);
		// Suspicious mode writes MonsterAI fields directly, so it is dropped when those accessors
		// failed to resolve.
		if (mode == ProjectileLandingAlertMode.NoEffect || (mode == ProjectileLandingAlertMode.Suspicious && !ProjectileLandingSuspicionAvailable))
		{
			return;
		}

		// The PassiveMobs world key turns off every landing alert.
		if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs))
		{
			return;
		}

		AlertEnemiesNearLanding(player, point, radius, mode, noiseCenter, hitNoise);
		// The three counters were reset inside AlertEnemiesNearLanding, so the log line reports
		// only this landing.
		if (ShouldLogDebug("AINoise", "projectile-landing", 0.1f))
		{
			WriteDebugEvent("AINoise", $"Projectile landing ({mode}): {(explosive ? "explosive" : "straight")} class, radius {radius} m at {point}, Valheim's own impact noise {hitNoise} m; " +
				$"{ProjectileLandingSuspiciousWrites} made suspicious here, {ProjectileLandingRemoteSends} sent to the game that runs them, {ProjectileLandingNoiseSends} sent Valheim's projectile alert.");
		}
	}

	/// <summary>
	/// Bow, crossbow and spear shots are never explosive, even when they carry an area impact.
	/// Other shots are explosive when they are a bomb or have an area impact; for example, a
	/// projectile with m_aoe 2 uses the explosive radius.
	/// </summary>
	private static bool IsExplosiveProjectileLanding(WeaponCategory? category, bool bomb, Projectile projectile) => !(category is WeaponCategory.Bow or WeaponCategory.Crossbow or WeaponCategory.Spear or WeaponCategory.SpearAlt) && (bomb || HasProjectileAreaImpact(projectile));

	/// <summary>
	/// A projectile has an area impact when its own m_aoe is positive, or its spawn-on-hit prefab
	/// or any of its random spawns contains an Aoe or an area projectile.
	/// </summary>
	private static bool HasProjectileAreaImpact(Projectile projectile)
	{
		if (projectile.m_aoe > 0f || HasAreaEffect(projectile.m_spawnOnHit))
		{
			return true;
		}

		List<GameObject> randomSpawns = projectile.m_randomSpawnOnHit;
		if (randomSpawns == null)
		{
			return false;
		}

		for (int i = 0; i < randomSpawns.Count; i++)
		{
			if (HasAreaEffect(randomSpawns[i]))
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Results are cached by prefab instance ID, so each prefab is searched with
	/// GetComponentInChildren only once. The search includes inactive children (true), so disabled
	/// Aoe parts count too.
	/// </summary>
	private static bool HasAreaEffect(GameObject? prefab)
	{
		if (prefab == null)
		{
			return false;
		}

		int id = prefab.GetInstanceID();
		if (ProjectileLandingAreaPrefabs.TryGetValue(id, out bool hasArea))
		{
			return hasArea;
		}

		hasArea = prefab.GetComponentInChildren<Aoe>(true) != null || prefab.GetComponentInChildren<Projectile>(true) is { m_aoe: > 0f };
		ProjectileLandingAreaPrefabs[id] = hasArea;
		return hasArea;
	}

	/// <summary>
	/// Scans every BaseAI instance and applies one of three actions to each enemy inside the
	/// radius: a direct suspicion write, a routed suspicion RPC, or the game's own near-hit RPC.
	/// </summary>
	private static void AlertEnemiesNearLanding(Player shooter, Vector3 point, float radius, ProjectileLandingAlertMode mode, Vector3 noiseCenter, float hitNoise)
	{
		ProjectileLandingNoiseSends = 0;
		ProjectileLandingRemoteSends = 0;
		ProjectileLandingSuspiciousWrites = 0;
		List<BaseAI> instances = BaseAI.BaseAIInstances;
		float radiusSqr = radius * radius;
		// Creatures already inside the game's own impact-noise radius around noiseCenter are
		// skipped. With hitNoise 10 the threshold is 100, so a creature 8 m away (64) is skipped.
		// With hitNoise 0 the threshold is 0 and no creature is skipped.
		float noiseRadiusSqr = hitNoise > 0f ? hitNoise * hitNoise : 0f;
		ZDOID shooterId = shooter.GetZDOID();
		for (int i = 0; i < instances.Count; i++)
		{
			BaseAI ai = instances[i];
			// Filters out null AIs, anything outside the radius or inside the native noise, dead,
			// tamed or non-enemy creatures, and creatures without a valid network view.
			if (ai == null || (ai.transform.position - point).sqrMagnitude >= radiusSqr || (ai.transform.position - noiseCenter).sqrMagnitude < noiseRadiusSqr ||
				BaseAICharacterRef(ai) is not { } creature || creature.IsDead() || creature.IsTamed() || !BaseAI.IsEnemy(creature, shooter) ||
				CharacterNViewRef(creature) is not { } nview || !nview.IsValid())
			{
				continue;
			}

			// Ownership decides whether the creature's state is written here or a message goes to
			// its owner.
			bool owned = nview.IsOwner();
			// Only Suspicious mode reaches this branch. A non-MonsterAI creature in Suspicious
			// mode falls through to the Alerted test below, fails it, and gets nothing.
			if (ai is MonsterAI legacy && mode != ProjectileLandingAlertMode.Alerted)
			{
				if (owned)
				{
					if (TryMakeSuspicious(legacy, shooter, point))
					{
						ProjectileLandingSuspiciousWrites++;
					}
				}
				else if (!legacy.IsSleeping() && !legacy.IsAlerted() && !legacy.HaveTarget())
				{
					// On a non-owner, the local idle check avoids sending for creatures that look
					// asleep, alerted or busy; the owner checks again in TryMakeSuspicious.
					ZDO zdo = nview.GetZDO();
					if (TryClaimProjectileLandingSend(zdo))
					{
						// The RPC is routed to the peer that owns the creature's ZDO and carries
						// the creature ID, the landing point and the shooter ID for validation
						// there.
						ZRoutedRpc.instance?.InvokeRoutedRPC(zdo.GetOwner(), ProjectileLandingRpc, zdo.m_uid, point, shooterId);
						ProjectileLandingRemoteSends++;
					}
				}

				continue;
			}

			// Alerted mode sends the native near-hit RPC unless the creature is already alerted
			// and busy. For an owned MonsterAI that means it has an actual target creature;
			// otherwise HaveTarget decides. An alerted non-MonsterAI is skipped. Owned creatures
			// are not throttled; remote ones are.
			if (mode == ProjectileLandingAlertMode.Alerted &&
				!(ai.IsAlerted() && (ai is not MonsterAI monster || (owned ? monster.GetTargetCreature() != null : monster.HaveTarget()))) &&
				(owned || TryClaimProjectileLandingSend(nview.GetZDO())))
			{
				nview.InvokeRPC(NearProjectileHitRpc, point, radius, shooterId);
				ProjectileLandingNoiseSends++;
			}
		}
	}

	/// <summary>
	/// Limits sends to one per creature per second, using a ring buffer of ZDOIDs with their send
	/// times. A ZDO with owner 0 has no peer to receive the send and is refused. Once more distinct
	/// creatures than the buffer holds are sent to within a second, the oldest entry is overwritten
	/// and that creature can be sent to again.
	/// </summary>
	private static bool TryClaimProjectileLandingSend(ZDO? zdo)
	{
		if (zdo is null || zdo.GetOwner() == 0L)
		{
			return false;
		}

		ZDOID id = zdo.m_uid;
		float time = Time.time;
		for (int i = 0; i < ProjectileLandingSentIds.Length; i++)
		{
			if (ProjectileLandingSentIds[i] == id && time - ProjectileLandingSentTimes[i] < 1f)
			{
				return false;
			}
		}

		// Writes into the next slot and wraps the index, so the oldest entry is always replaced
		// first.
		ProjectileLandingSentIds[ProjectileLandingSentNext] = id;
		ProjectileLandingSentTimes[ProjectileLandingSentNext] = time;
		ProjectileLandingSentNext = (ProjectileLandingSentNext + 1) % ProjectileLandingSentIds.Length;
		return true;
	}

	/// <summary>
	/// Makes an idle enemy that this game owns treat the shooter as its target creature, with the
	/// landing point as the last known position. Any sleeping, alerted, fleeing, passive-world or
	/// already-targeting case is refused first.
	/// </summary>
	private static bool TryMakeSuspicious(MonsterAI ai, Character shooter, Vector3 point)
	{
		if (!ProjectileLandingSuspicionAvailable || ai == null || !ai.isActiveAndEnabled || BaseAICharacterRef(ai) is not { } creature || creature.IsDead() || creature.IsTamed() || creature.m_aiCannotTargetOthers || ai.m_fleeIfNotAlerted || CharacterNViewRef(creature) is not { } nview || !nview.IsValid() || !nview.IsOwner() || !(ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PassiveMobs)) || !BaseAI.IsEnemy(creature, shooter) || ai.IsSleeping() || ai.IsAlerted() || ai.GetTargetCreature() != null || ai.GetStaticTarget() != null)
		{
			return false;
		}

		MonsterAITargetCreatureRef(ai) = shooter;
		MonsterAILastKnownTargetPosRef(ai) = point;
		// Clearing m_beenAtLastPos and resetting the time since sensing make the landing point an
		// unvisited, freshly sensed position.
		MonsterAIBeenAtLastPosRef(ai) = false;
		MonsterAITimeSinceSensedTargetRef(ai) = 0f;
		return true;
	}

	/// <summary>
	/// Registers the receiver when ZNet wakes. An ArgumentException from Register is swallowed so
	/// it does not escape the Awake postfix.
	/// </summary>
	private static void ZNetAwakeProjectileLandingRpcPostfix()
	{
		if (!ProjectileLandingSuspicionAvailable || ZRoutedRpc.instance is null)
		{
			return;
		}

		try
		{
			ZRoutedRpc.instance.Register<ZDOID, Vector3, ZDOID>(ProjectileLandingRpc, ReceiveProjectileLanding);
		}
		catch (ArgumentException)
		{
		}
	}

	/// <summary>
	/// Accepts a landing only when both objects exist here, the creature is a MonsterAI, the
	/// shooter is a Player, and the shooter's ZDO is owned by the sending peer. A peer can
	/// therefore report landings only for its own player.
	/// </summary>
	private static void ReceiveProjectileLanding(long sender, ZDOID creatureId, Vector3 point, ZDOID shooterId)
	{
		if (!ProjectileLandingSuspicionAvailable || !GcoGameplayEnabled || ZNetScene.instance == null ||
			ZNetScene.instance.FindInstance(creatureId) is not { } creatureObject || ZNetScene.instance.FindInstance(shooterId) is not { } shooterObject ||
			(creatureObject.GetComponent<MonsterAI>(), shooterObject.GetComponent<Player>()) is not ({ } ai, { } shooter) ||
			CharacterNViewRef(shooter) is not { } shooterNview || !shooterNview.IsValid() || shooterNview.GetZDO().GetOwner() != sender)
		{
			return;
		}
		// Compared as squared distances, 12100 for 110 m. That is 10 m more than the 100 m radius
		// cap, which leaves room for position drift between peers.
		const float ReceiveSlack = 110f;
		if ((ai.transform.position - point).sqrMagnitude > ReceiveSlack * ReceiveSlack)
		{
			return;
		}

		// TryMakeSuspicious checks again that this game owns the creature and that it is still
		// idle.
		bool changed = TryMakeSuspicious(ai, shooter, point);
		if (ShouldLogDebug("AINoise", "projectile-landing-received", 0.1f))
		{
			WriteDebugEvent("AINoise", changed ?
				$"Projectile landing from {SafeName(shooter)}: {SafeName(BaseAICharacterRef(ai))} is suspicious and walks to {point}." :
				$"Projectile landing from {SafeName(shooter)}: {SafeName(BaseAICharacterRef(ai))} unchanged (asleep, alerted, already has a target, or not run by this game).");
		}
	}
	/// <summary>
	/// Binds nine spread entries for one weapon section. Notes is appended to each description, and
	/// CloseRangeMinimumRadius is the default drop per level.
	/// </summary>
	private RangedSpreadPenaltyConfig BindRangedSpreadPenalty(string section, string weapons, string skill, float floor, float hardFloor)
	{
		// Uses the invariant culture so numbers in the descriptions never take a locale decimal
		// comma.
		static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
		string Notes = $" Uses the {skill} skill; Apply GCO spread Off removes it; the bow ring, a loaded crossbow's ring and the Dynamic crosshair show it. Weapon YAML can set it per weapon. Server-authoritative when Sync config is On; ";
		return new RangedSpreadPenaltyConfig
		{
			SpreadFloor = BindConfig(section, "SpreadFloorDegrees", floor,
				$"Base spread, in degrees, of shots from {weapons} at skill level 0. Valheim fires a full draw or a loaded crossbow dead straight; a shot takes the larger of this floor and Valheim's own spread. Each skill level takes off Spread floor drop per level, down to Lowest minimum spread. The airborne and moving penalties multiply the spread after it.{Notes}recommended {Format(floor)}, vanilla 0.", new AcceptableValueRange<float>(0f, 30f)),
			SpreadFloorReduction = BindConfig(section, "SpreadFloorReductionPerLevelDegrees", CloseRangeMinimumRadius,
				$"Degrees each skill level takes off Minimum spread, down to Lowest minimum spread: {Format(floor)} and {Format(CloseRangeMinimumRadius)} reach {Format(hardFloor)} at level {Mathf.RoundToInt((floor - hardFloor) / CloseRangeMinimumRadius)}.{Notes}recommended and vanilla {Format(CloseRangeMinimumRadius)}.", new AcceptableValueRange<float>(0f, 1f)),
			SpreadHardFloor = BindConfig(section, "SpreadHardFloorDegrees", hardFloor,
				$"Smallest spread, in degrees, skill can bring the Minimum spread of {weapons} down to: even at the highest skill level a shot's floor stays at or above it (never above Minimum spread itself).{Notes}recommended {Format(hardFloor)}, vanilla 0.", new AcceptableValueRange<float>(0f, 30f)),
			Airborne = BindConfig(section, "AirborneSpreadPenaltyPercent", 500f,
				$"Extra spread for {weapons} fired while airborne (jumping or falling), in percent of the shot's spread (after Minimum spread) at skill level 0. Each skill level takes off Airborne spread penalty drop per level, down to Lowest airborne penalty. In the air it replaces the moving penalty.{Notes}recommended {Format(500f)}, vanilla 0.", new AcceptableValueRange<float>(0f, 1000f)),
			AirborneReduction = BindConfig(section, "AirborneSpreadPenaltyReductionPerLevelPercent", 2f,
				$"Percentage points each skill level takes off Airborne spread penalty: with {Format(500f)} and {Format(2f)}, a level 100 archer still has +{Format(500f - 100f * 2f)}% in the air.{Notes}recommended and vanilla {Format(2f)}.", new AcceptableValueRange<float>(0f, 100f)),
			AirborneFloor = BindConfig(section, "AirborneSpreadPenaltyFloorPercent", 0f,
				$"Lowest the airborne penalty can drop to as skill rises (never above Airborne spread penalty itself).{Notes}recommended and vanilla 0.", new AcceptableValueRange<float>(0f, 1000f)),
			Moving = BindConfig(section, "MovingSpreadPenaltyPercent", 200f,
				$"Extra spread for {weapons} fired while moving on the ground, in percent of the shot's spread (after Minimum spread) at skill level 0. It grows with your speed, from none standing still to all of it at jogging speed (equipment and status effects count), and no more when faster. Each skill level takes off Moving spread penalty drop per level, down to Lowest moving penalty.{Notes}recommended {Format(200f)}, vanilla 0.", new AcceptableValueRange<float>(0f, 1000f)),
			MovingReduction = BindConfig(section, "MovingSpreadPenaltyReductionPerLevelPercent", 2f,
				$"Percentage points each skill level takes off Moving spread penalty: with {Format(200f)} and {Format(2f)} it is gone at level {Mathf.RoundToInt(200f / 2f)}.{Notes}recommended and vanilla {Format(2f)}.", new AcceptableValueRange<float>(0f, 100f)),
			MovingFloor = BindConfig(section, "MovingSpreadPenaltyFloorPercent", 0f,
				$"Lowest the moving penalty can drop to as skill rises (never above Moving spread penalty itself).{Notes}recommended and vanilla 0.", new AcceptableValueRange<float>(0f, 1000f))
		};
	}

	/// <summary>
	/// With goo false, the minimum spread, the lowest minimum spread and the airborne and moving
	/// penalties are all set to 0; the shot then ends up with floor 0 and factor 1, and
	/// RecordRangedSpreadPenalty stores nothing. The other five entries always return to their
	/// defaults. Sections that were never bound are skipped.
	/// </summary>
	private static void ResetRangedSpreadPenalties(bool goo)
	{
		foreach (RangedSpreadPenaltyConfig config in new[] { BowSpreadPenalty, CrossbowSpreadPenalty })
		{
			if (config is null)
			{
				continue;
			}

			foreach (ConfigEntry<float> entry in new[] { config.SpreadFloor, config.SpreadHardFloor, config.Airborne, config.Moving })
			{
				entry.Value = goo ? (float)entry.DefaultValue : 0f;
			}

			foreach (ConfigEntry<float> entry in new[] { config.SpreadFloorReduction, config.AirborneReduction, config.AirborneFloor, config.MovingReduction, config.MovingFloor })
			{
				entry.Value = (float)entry.DefaultValue;
			}
		}
	}

	/// <summary>
	/// Only bows and crossbows have spread settings, and Dundr weapons count as crossbows. Every
	/// other weapon returns false, with the out values set to None and Other.
	/// </summary>
	private static bool TryGetRangedSpreadPenalty(ItemData? weapon, out RangedSpreadPenaltyConfig? config, out Skills.SkillType skill, out WeaponCategory gate)
	{
		config = null;
		skill = Skills.SkillType.None;
		gate = WeaponCategory.Other;
		if (weapon?.m_shared is null)
		{
			return false;
		}

		WeaponCategory category = IsDundrWeapon(weapon) ? WeaponCategory.Crossbow : ClassifyWeapon(weapon);
		config = category switch
		{
			WeaponCategory.Bow => BowSpreadPenalty,
			WeaponCategory.Crossbow => CrossbowSpreadPenalty,
			_ => null
		};
		if (config is null)
		{
			return false;
		}

		skill = category == WeaponCategory.Bow ? Skills.SkillType.Bows : Skills.SkillType.Crossbows;
		gate = category;
		return true;
	}

	/// <summary>
	/// Result is max(min(floor, start), start - perLevel * level), with negative settings taken as
	/// 0. For example, start 500, 2 per level, floor 0 and level 100 give 300. A floor above the
	/// start is capped at the start, so the value never rises with skill.
	/// </summary>
	private static float SkillReducedValue(ConfigEntry<float> start, ConfigEntry<float> perLevel, ConfigEntry<float> floor, float level)
	{
		float value = Mathf.Max(0f, start.Value);
		return Mathf.Max(Mathf.Min(Mathf.Max(0f, floor.Value), value), value - Mathf.Max(0f, perLevel.Value) * level);
	}

	/// <summary>
	/// Produces the minimum spread and the multiplier for the shooter's current state. The state
	/// text is built only when describe is set.
	/// </summary>
	private static bool TryGetRangedSpreadShot(Character player, ItemData? weapon, bool describe, out float floor, out float factor, out string state)
	{
		floor = 0f;
		factor = 1f;
		state = string.Empty;
		if (!TryGetRangedSpreadPenalty(weapon, out RangedSpreadPenaltyConfig? config, out Skills.SkillType skill, out WeaponCategory gate) ||
			!IsWeaponFeatureEnabled(gate, ModFeature.Spread) || IsWeaponIgnored(weapon))
		{
			return false;
		}

		using WeaponProfileConfigScope _ = EnterWeaponProfileConfigScope(weapon);
		// The config reads below run inside the weapon profile scope opened just above.
		float level = player.GetSkillLevel(skill);
		floor = SkillReducedValue(config.SpreadFloor, config.SpreadFloorReduction, config.SpreadHardFloor, level);
		// The airborne penalty replaces the moving penalty; the two are never combined.
		if (!player.IsOnGround())
		{
			float airborne = SkillReducedValue(config.Airborne, config.AirborneReduction, config.AirborneFloor, level);
			// Converts percent to a multiplier: 300% gives a factor of 4.
			factor = 1f + airborne / 100f;
			if (describe)
			{
				state = $"floor {floor:0.##} degrees, airborne +{airborne:0.#}% ({skill} {level:0})";
			}
		}
		else
		{
			float move = GetRangedMoveSpeed01(player);
			// Scaled by the jogging-speed fraction. A 200% penalty at half jogging speed adds
			// 100%, giving a factor of 2.
			float moving = move > 0f ? SkillReducedValue(config.Moving, config.MovingReduction, config.MovingFloor, level) * move : 0f;
			factor = 1f + moving / 100f;
			if (describe)
			{
				state = $"floor {floor:0.##} degrees, moving at {move:0.00} of jogging speed +{moving:0.#}% ({skill} {level:0})";
			}
		}

		return true;
	}

	/// <summary>
	/// The floor is applied before the multiplier. A dead-straight shot with spread 0, floor 1 and
	/// factor 4 ends at 4 degrees.
	/// </summary>
	private static float ApplyRangedSpreadShot(float spread, float floor, float factor) => Mathf.Max(spread, floor) * factor;

	private static float GetRangedMoveSpeed01(Character player)
	{
		// The jog-speed method is looked up only once. The flag is set before the attempt, so a
		// failed lookup is not retried, and the moving penalty then stays at 0.
		if (!CharacterJogSpeedFactorLookedUp)
		{
			CharacterJogSpeedFactorLookedUp = true;
			TryResolveFeature("Ranged moving spread", () => CharacterJogSpeedFactor = NativeMemberLookup.MethodDelegate<Func<Character, float>>(NativeMemberLookup.Method(typeof(Character), "GetJogSpeedFactor"), "Character.GetJogSpeedFactor"));
		}

		if (CharacterJogSpeedFactor is null)
		{
			return 0f;
		}

		Vector3 velocity = CharacterCurrentVelRef(player);
		// Only horizontal speed counts, so falling or jumping velocity does not add to it.
		velocity.y = 0f;
		float horizontalSpeed = velocity.magnitude;
		if (horizontalSpeed < 0.05f)
		{
			return 0f;
		}

		float speed = player.m_speed * CharacterJogSpeedFactor(player);
		// Status-effect speed changes get the unit direction of travel, so the jogging speed
		// reflects equipment and effects.
		player.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, velocity / horizontalSpeed);
		// Gives the fraction of jogging speed, clamped to 0-1: moving at 2 m/s with a jogging
		// speed of 4 m/s gives 0.5. A jogging speed near zero treats any movement as full speed.
		return speed > 0.05f ? Mathf.Clamp01(horizontalSpeed / speed) : 1f;
	}

	/// <summary>
	/// Only projectile attacks are recorded. Any earlier entry for this Attack is removed first, so
	/// a shot with no penalty cannot reuse old values, and the Add below never meets an existing
	/// key.
	/// </summary>
	private static void RecordRangedSpreadPenalty(object? attackInstance, Character player, ItemData? weapon)
	{
		if (attackInstance is not Attack attack || attack.m_attackType != Attack.AttackType.Projectile)
		{
			return;
		}

		_ = RangedSpreadShots.Remove(attack);
		// Stores nothing when the shot would be unchanged: a floor of 0 or less and a multiplier
		// of about 1.
		if (!TryGetRangedSpreadShot(player, weapon, Debug(DebugRanged), out float floor, out float factor, out string state) || (floor <= 0f && Mathf.Approximately(factor, 1f)))
		{
			return;
		}

		RangedSpreadShots.Add(attack, new RangedSpreadShot { Floor = floor, Factor = factor });
		if (Debug(DebugRanged) && TryBeginDebugLog($"ranged-spread-penalty:{player.GetInstanceID()}", 0.25f))
		{
			Log.LogInfo($"Spread for {SafeName(player)}'s {weapon!.m_shared.m_name}: x{factor.ToString("0.###", CultureInfo.InvariantCulture)}, {state}.");
		}
	}
	/// <summary>
	/// Public because the instructions injected into FireProjectileBurst call it. Attacks with no
	/// stored entry keep their spread unchanged.
	/// </summary>
	public static float ApplyRangedSpreadPenalty(float spread, Attack attack)
	{
		return RangedSpreadShots.TryGetValue(attack, out RangedSpreadShot shot) ? ApplyRangedSpreadShot(spread, shot.Floor, shot.Factor) : spread;
	}

	/// <summary>
	/// Finds the local variable that first receives m_projectileAccuracy, then the first
	/// GetProjectileSpawnPoint call after it. Right after that call it inserts: load the local,
	/// load the Attack (this), call ApplyRangedSpreadPenalty, and store the result back. All later
	/// reads of the spread see the adjusted value.
	/// </summary>
	private static IEnumerable<CodeInstruction> RangedSpreadFireTranspiler(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> code = new(instructions);
		FieldInfo accuracyField = AccessTools.Field(typeof(Attack), "m_projectileAccuracy");
		MethodInfo spawnPoint = FindMethod(typeof(Attack), "GetProjectileSpawnPoint", new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType() });
		CodeInstruction? spreadStore = null;
		int anchor = -1;
		if (!AnyMissing(accuracyField, spawnPoint))
		{
			for (int i = 0; i < code.Count; i++)
			{
				if (spreadStore is null && i + 1 < code.Count && code[i].LoadsField(accuracyField) && code[i + 1].IsStloc())
				{
					spreadStore = code[i + 1];
				}

				if (spreadStore is null || !code[i].Calls(spawnPoint))
				{
					continue;
				}

				anchor = i;
				break;
			}
		}

		// Maps the store opcode to the matching load and reuses its operand, so short and long
		// local forms both work. Any unrecognised form gives Nop.
		OpCode load = spreadStore is null ? OpCodes.Nop : spreadStore.opcode == OpCodes.Stloc_0 ? OpCodes.Ldloc_0 :
			spreadStore.opcode == OpCodes.Stloc_1 ? OpCodes.Ldloc_1 : spreadStore.opcode == OpCodes.Stloc_2 ? OpCodes.Ldloc_2 :
			spreadStore.opcode == OpCodes.Stloc_3 ? OpCodes.Ldloc_3 : spreadStore.opcode == OpCodes.Stloc_S ? OpCodes.Ldloc_S :
			spreadStore.opcode == OpCodes.Stloc ? OpCodes.Ldloc : OpCodes.Nop;
		// If any piece is not found, the method is left unpatched and a message explains that the
		// spread penalties are inactive.
		if (spreadStore is null || anchor < 0 || load == OpCodes.Nop)
		{
			return SkipTranspiler(code, "Ranged spread: Attack.FireProjectileBurst no longer matches; airborne and moving spread penalties are inactive.");
		}

		code.InsertRange(anchor + 1,
		[
			new CodeInstruction(load, spreadStore.operand),
			new CodeInstruction(OpCodes.Ldarg_0),
			new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ZendeTraPlugin), nameof(ApplyRangedSpreadPenalty))),
			new CodeInstruction(spreadStore.opcode, spreadStore.operand)
		]);
		return code;
	}

	/// <summary>
	/// True for a loaded projectile weapon that must be reloaded and is not drawn like a bow, when
	/// it is a crossbow or a Dundr weapon.
	/// </summary>
	private static bool IsLoadedRingWeapon(Player player)
	{
		ItemData? weapon = player.GetCurrentWeapon();
		if (weapon?.m_shared?.m_attack is not { } attack)
		{
			return false;
		}

		return attack is { m_requiresReload: true, m_bowDraw: false, m_attackType: Attack.AttackType.Projectile } && player.IsWeaponLoaded() &&
			(IsDundrWeapon(weapon) || ClassifyWeapon(weapon) == WeaponCategory.Crossbow);
	}
}
