/*
 * Holds the configuration handles that attack tuning reads. The staff, shield, running-attack and
 * jump-attack groups mostly wrap BepInEx ConfigEntry objects, so reading a property gives the
 * current config value rather than a copy made at construction. Setting<T> resolves one value from
 * an inherited Setting, its own ConfigEntry, or a plain stored value, in that order.
 * RoleSettings<T> groups five such settings by AttackRole and can write to them together.
 * JumpAttackUsedSetting exposes one JumpAttackUsed value over either a full or a basic enum entry
 * and normalizes it against the weapon category.
 */
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

namespace ZendeTra;

public sealed partial class ZendeTraPlugin : BaseUnityPlugin
{
	internal sealed partial class StaffShieldActiveConfig
	{
		/// <summary>
		/// Only stores the six entries it is given. Later reads go through those entries, so edits
		/// to the config take effect without building a new instance.
		/// </summary>
		public StaffShieldActiveConfig(ConfigEntry<float> healthConsumptionRate, ConfigEntry<float> staggerMitigationMultiplier, ConfigEntry<float> pvpStaggerMitigationMultiplier, ConfigEntry<float> knockbackMitigationMultiplier, ConfigEntry<float> pvpKnockbackMitigationMultiplier, ConfigEntry<float> activeParryBonusMultiplier)
		{
			HealthConsumptionRate = healthConsumptionRate;
			StaggerMitigationMultiplier = staggerMitigationMultiplier;
			PvpStaggerMitigationMultiplier = pvpStaggerMitigationMultiplier;
			KnockbackMitigationMultiplier = knockbackMitigationMultiplier;
			PvpKnockbackMitigationMultiplier = pvpKnockbackMitigationMultiplier;
			ActiveParryBonusMultiplier = activeParryBonusMultiplier;
		}
	}

	/// <summary>
	/// Groups the tuning entries for one staff, identified by PrefabName. PrefabName and
	/// DirectAttack are plain values fixed at construction. Every other member is a ConfigEntry
	/// that is read live.
	/// </summary>
	internal sealed class StaffConfig
	{
		public string PrefabName { get; }

		public bool DirectAttack { get; }

		public ConfigEntry<float> DamageMultiplier { get; }

		public ConfigEntry<float> StaggerMultiplier { get; }

		public ConfigEntry<float> AttackAnimationSpeedMultiplier { get; }

		public ConfigEntry<float> EitrRateMultiplier { get; }

		public ConfigEntry<float> AttackStartNoiseMultiplier { get; }

		public ConfigEntry<float> AttackHitNoiseMultiplier { get; }

		public ConfigEntry<float> BackstabDamageMultiplier { get; }

		public ConfigEntry<float> PvpDamageMultiplier { get; }

		public ConfigEntry<float> PvpStaggerMultiplier { get; }

		public ConfigEntry<bool> PvpCanBeParried { get; }

		public ConfigEntry<float> PvpKnockbackForceMultiplier { get; }

		public ConfigEntry<float> ProjectileSpeedMultiplier { get; }

		public ConfigEntry<float> AoeRadiusMultiplier { get; }

		public ConfigEntry<float> SpreadMultiplier { get; }

		public ConfigEntry<float> ShieldHealthMultiplier { get; }

		public ConfigEntry<float> DamageTakenFromPlayersMultiplier { get; }

		/// <summary>
		/// Each argument is assigned to the property of the same name, with no validation or
		/// defaulting. A null entry is stored as null and only fails when a caller reads it.
		/// </summary>
		public StaffConfig(string prefabName, bool directAttack, ConfigEntry<float> damageMultiplier, ConfigEntry<float> staggerMultiplier, ConfigEntry<float> attackAnimationSpeedMultiplier, ConfigEntry<float> eitrRateMultiplier, ConfigEntry<float> attackStartNoiseMultiplier, ConfigEntry<float> attackHitNoiseMultiplier, ConfigEntry<float> backstabDamageMultiplier, ConfigEntry<float> pvpDamageMultiplier, ConfigEntry<float> pvpStaggerMultiplier, ConfigEntry<bool> pvpCanBeParried, ConfigEntry<float> pvpKnockbackForceMultiplier, ConfigEntry<float> projectileSpeedMultiplier, ConfigEntry<float> aoeRadiusMultiplier, ConfigEntry<float> spreadMultiplier, ConfigEntry<float> shieldHealthMultiplier, ConfigEntry<float> damageTakenFromPlayersMultiplier)
		{
			PrefabName = prefabName;
			DirectAttack = directAttack;
			DamageMultiplier = damageMultiplier;
			StaggerMultiplier = staggerMultiplier;
			AttackAnimationSpeedMultiplier = attackAnimationSpeedMultiplier;
			EitrRateMultiplier = eitrRateMultiplier;
			AttackStartNoiseMultiplier = attackStartNoiseMultiplier;
			AttackHitNoiseMultiplier = attackHitNoiseMultiplier;
			BackstabDamageMultiplier = backstabDamageMultiplier;
			PvpDamageMultiplier = pvpDamageMultiplier;
			PvpStaggerMultiplier = pvpStaggerMultiplier;
			PvpCanBeParried = pvpCanBeParried;
			PvpKnockbackForceMultiplier = pvpKnockbackForceMultiplier;
			ProjectileSpeedMultiplier = projectileSpeedMultiplier;
			AoeRadiusMultiplier = aoeRadiusMultiplier;
			SpreadMultiplier = spreadMultiplier;
			ShieldHealthMultiplier = shieldHealthMultiplier;
			DamageTakenFromPlayersMultiplier = damageTakenFromPlayersMultiplier;
		}
	}

	/// <summary>
	/// Resolves a value from one of three sources. An inherited Setting wins over everything, then
	/// an own ConfigEntry, then a stored value. A chain of inherited settings is followed until one
	/// without an inherited link is reached.
	/// </summary>
	internal sealed class Setting<T>
	{
		private readonly ConfigEntry<T> _entry;

		/// <summary>
		/// When non-null, this setting is a read-only view. Value, DefaultValue and SourceEntry all
		/// delegate to it, and writes through Value are ignored.
		/// </summary>
		private readonly Setting<T> _inherited;

		/// <summary>
		/// This is the source of truth only when there is neither an inherited setting nor an
		/// entry. For entry-backed settings it holds the entry's value at construction, but Value
		/// never reads it back.
		/// </summary>
		private T _value;

		public T Value
		{
			get
			{
				// The order of these checks fixes the precedence. Checking _inherited first means
				// a setting built from another Setting never returns its own _value, which is just
				// default(T).
				if (_inherited == null)
				{
					if (_entry == null)
					{
						return _value;
					}
					return _entry.Value;
				}
				return _inherited.Value;
			}
			set
			{
				// Writes to an inheriting setting are dropped without any error. Callers must
				// write to the root setting, for example the one reached through SourceEntry, to
				// change what it reports.
				if (_inherited != null)
				{
					return;
				}
				// For entry-backed settings the write goes straight into the ConfigEntry, so every
				// holder of that entry sees it. A value-only setting keeps the write only while
				// PresetValueStagingActive is false; otherwise the assignment is discarded.
				if (_entry != null)
				{
					_entry.Value = value;
				}
				else if (!PresetValueStagingActive)
				{
					_value = value;
				}
			}
		}

		/// <summary>
		/// For a value-only setting there is no separate default. This returns the current _value,
		/// so after a write through Value the "default" follows the written value.
		/// </summary>
		public T DefaultValue
		{
			get
			{
				if (_inherited == null)
				{
					if (_entry == null)
					{
						return _value;
					}
					// ConfigEntryBase.DefaultValue is typed as object, so it is cast back to T.
					// The cast matches because the entry was created as ConfigEntry<T>.
					return (T)_entry.DefaultValue;
				}
				return _inherited.DefaultValue;
			}
		}

		/// <summary>
		/// Returns only this setting's own entry. Inheriting settings report null, so code that
		/// binds to Entry treats them as having no editable entry of their own.
		/// </summary>
		internal ConfigEntry<T> Entry
		{
			get
			{
				if (_inherited == null)
				{
					return _entry;
				}
				return null;
			}
		}

		/// <summary>
		/// Unlike Entry, this walks the inherited chain to the root's entry. For example, A
		/// inherits from B, and B wraps entry E: A.Entry is null, while A.SourceEntry is E. It is
		/// null when the root is value-only.
		/// </summary>
		internal ConfigEntry<T> SourceEntry
		{
			get
			{
				if (_inherited == null)
				{
					return _entry;
				}
				return _inherited.SourceEntry;
			}
		}

		/// <summary>
		/// Creates an inheriting view. If inherited is null, the setting instead behaves as
		/// value-only with default(T), because Value then falls through to _value.
		/// </summary>
		public Setting(Setting<T> inherited)
		{
			_inherited = inherited;
			_value = default(T);
		}

		/// <summary>
		/// entry must be non-null, because its Value is read here to seed _value.
		/// </summary>
		public Setting(ConfigEntry<T> entry)
		{
			_entry = entry;
			_value = entry.Value;
		}

		/// <summary>
		/// A value-only setting with no backing entry. Later writes are stored in _value unless
		/// preset staging is active.
		/// </summary>
		public Setting(T value)
		{
			_entry = null;
			_value = value;
		}
	}

	/// <summary>
	/// Groups per-role Settings so callers can fetch the one matching an AttackRole, or write
	/// primary and secondary values in bulk.
	/// </summary>
	internal sealed class RoleSettings<T>
	{
		public Setting<T> Primary1 { get; }

		public Setting<T> Primary2 { get; }

		public Setting<T> Primary3 { get; }

		public Setting<T> Primary4 { get; }

		public Setting<T> Secondary { get; }

		/// <summary>
		/// primary4 is optional. When omitted, Primary4 is the same Setting instance as Primary3,
		/// so both roles read and write one value.
		/// </summary>
		public RoleSettings(Setting<T> primary1, Setting<T> primary2, Setting<T> primary3, Setting<T> secondary, Setting<T> primary4 = null)
		{
			Primary1 = primary1;
			Primary2 = primary2;
			Primary3 = primary3;
			Primary4 = primary4 ?? primary3;
			Secondary = secondary;
		}

		/// <summary>
		/// Any role not matched here, including Primary1 itself and any other enum value, falls
		/// back to Primary1.
		/// </summary>
		public Setting<T> Get(AttackRole role)
		{
			return role switch
			{
				AttackRole.Primary2 => Primary2,
				AttackRole.Primary3 => Primary3,
				AttackRole.Primary4 => Primary4,
				AttackRole.Secondary => Secondary,
				_ => Primary1,
			};
		}

		/// <summary>
		/// Writes go through Setting.Value, so inheriting settings ignore them. When Primary4
		/// shares Primary3's instance, that setting is simply written twice with the same value.
		/// </summary>
		public void SetPrimary(T value)
		{
			Primary1.Value = value;
			Primary2.Value = value;
			Primary3.Value = value;
			Primary4.Value = value;
		}

		/// <summary>
		/// The primary value is written first through SetPrimary, then Secondary receives its own
		/// value. Each write follows the same ignore rules as Setting.Value.
		/// </summary>
		public void SetAll(T primary, T secondary)
		{
			SetPrimary(primary);
			Secondary.Value = secondary;
		}
	}

	/// <summary>
	/// Holds every tuning entry for the running attack, assigned one-to-one by the constructor
	/// without validation.
	/// </summary>
	internal sealed class RunningAttackConfig
	{
		public ConfigEntry<bool> Enabled { get; }

		public ConfigEntry<float> MinimumVelocity { get; }

		public ConfigEntry<RunningAttackUsed> UsedAttack { get; }

		public ConfigEntry<float> DamageMultiplier { get; }

		public ConfigEntry<float> StaggerMultiplier { get; }

		public ConfigEntry<float> StaminaRateMultiplier { get; }

		public ConfigEntry<float> AnimationSpeedMultiplier { get; }

		public ConfigEntry<float> RecoveryAnimationSpeedMultiplier { get; }

		public ConfigEntry<BlockCancelMode> BlockCancelMode { get; }

		public ConfigEntry<float> BlockCancelAnimationSpeedMultiplier { get; }

		public ConfigEntry<HyperArmorMode> HyperArmorMode { get; }

		public ConfigEntry<float> DamageTakenMultiplier { get; }

		public ConfigEntry<float> StaggerTakenMultiplier { get; }

		public ConfigEntry<float> KnockbackTakenMultiplier { get; }

		public ConfigEntry<float> PvpDamageTakenMultiplier { get; }

		public ConfigEntry<float> PvpStaggerTakenMultiplier { get; }

		public ConfigEntry<float> PvpKnockbackTakenMultiplier { get; }

		public ConfigEntry<bool> CounterDamageEnabled { get; }

		public ConfigEntry<float> CounterDamageMultiplier { get; }

		public ConfigEntry<float> PvpCounterDamageMultiplier { get; }

		public ConfigEntry<float> HitStopDurationMultiplier { get; }

		public ConfigEntry<float> PvpHitStopDurationMultiplier { get; }

		public ConfigEntry<float> ChopDamageMultiplier { get; }

		public ConfigEntry<float> PickaxeDamageMultiplier { get; }

		public ConfigEntry<float> BackstabDamageMultiplier { get; }

		public ConfigEntry<float> MovementSpeedMultiplier { get; }

		public ConfigEntry<AttackMovementApplicationMode> MovementApplicationMode { get; }

		public ConfigEntry<float> RotationFactor { get; }

		public ConfigEntry<bool> LockRotationAfterAttackTrigger { get; }

		public ConfigEntry<float> PvpDamageMultiplier { get; }

		public ConfigEntry<float> PvpStaggerMultiplier { get; }

		public ConfigEntry<bool> PvpCanBeParried { get; }

		public ConfigEntry<float> PvpStaggerDurationSeconds { get; }

		public ConfigEntry<float> PvpKnockbackForceMultiplier { get; }

		public ConfigEntry<float> KnockbackForceMultiplier { get; }

		public ConfigEntry<float> AdrenalineMultiplier { get; }

		public ConfigEntry<float> LungeDistanceMultiplier { get; }

		public ConfigEntry<LungeApplicationMode> LungeApplicationMode { get; }

		public ConfigEntry<float> StartNoiseMultiplier { get; }

		public ConfigEntry<float> HitNoiseMultiplier { get; }

		public ConfigEntry<float> RangeMultiplier { get; }

		public ConfigEntry<float> RayWidthMultiplier { get; }

		public ConfigEntry<float> HitboxHeightMultiplier { get; }

		public ConfigEntry<float> OffsetMultiplier { get; }

		public ConfigEntry<AttackHitboxType> HitboxType { get; }

		/// <summary>
		/// Unlike its neighbours, this is a Setting&lt;float&gt;, not a raw ConfigEntry. It can
		/// therefore be value-only or inherit from another Setting instead of always having its own
		/// config entry.
		/// </summary>
		public Setting<float> AngleMultiplier { get; }

		public ConfigEntry<AttackMultiTargetDamagePenaltyMode> MultiTargetDamagePenalty { get; }

		public RunningAttackConfig(ConfigEntry<bool> enabled, ConfigEntry<float> minimumVelocity, ConfigEntry<RunningAttackUsed> usedAttack, ConfigEntry<float> damageMultiplier, ConfigEntry<float> staggerMultiplier, ConfigEntry<float> staminaRateMultiplier, ConfigEntry<float> animationSpeedMultiplier, ConfigEntry<float> recoveryAnimationSpeedMultiplier, ConfigEntry<BlockCancelMode> blockCancelMode, ConfigEntry<float> blockCancelAnimationSpeedMultiplier, ConfigEntry<HyperArmorMode> hyperArmorMode, ConfigEntry<float> damageTakenMultiplier, ConfigEntry<float> staggerTakenMultiplier, ConfigEntry<float> knockbackTakenMultiplier, ConfigEntry<float> pvpDamageTakenMultiplier, ConfigEntry<float> pvpStaggerTakenMultiplier, ConfigEntry<float> pvpKnockbackTakenMultiplier, ConfigEntry<bool> counterDamageEnabled, ConfigEntry<float> counterDamageMultiplier, ConfigEntry<float> pvpCounterDamageMultiplier, ConfigEntry<float> hitStopDurationMultiplier, ConfigEntry<float> pvpHitStopDurationMultiplier, ConfigEntry<float> chopDamageMultiplier, ConfigEntry<float> pickaxeDamageMultiplier, ConfigEntry<float> backstabDamageMultiplier, ConfigEntry<float> movementSpeedMultiplier, ConfigEntry<AttackMovementApplicationMode> movementApplicationMode, ConfigEntry<float> rotationFactor, ConfigEntry<bool> lockRotationAfterAttackTrigger, ConfigEntry<float> pvpDamageMultiplier, ConfigEntry<float> pvpStaggerMultiplier, ConfigEntry<bool> pvpCanBeParried, ConfigEntry<float> pvpStaggerDurationSeconds, ConfigEntry<float> pvpKnockbackForceMultiplier, ConfigEntry<float> knockbackForceMultiplier, ConfigEntry<float> adrenalineMultiplier, ConfigEntry<float> lungeDistanceMultiplier, ConfigEntry<LungeApplicationMode> lungeApplicationMode, ConfigEntry<float> startNoiseMultiplier, ConfigEntry<float> hitNoiseMultiplier, ConfigEntry<float> rangeMultiplier, ConfigEntry<float> rayWidthMultiplier, ConfigEntry<float> hitboxHeightMultiplier, ConfigEntry<float> offsetMultiplier, ConfigEntry<AttackHitboxType> hitboxType, Setting<float> angleMultiplier, ConfigEntry<AttackMultiTargetDamagePenaltyMode> multiTargetDamagePenalty)
		{
			Enabled = enabled;
			MinimumVelocity = minimumVelocity;
			UsedAttack = usedAttack;
			DamageMultiplier = damageMultiplier;
			StaggerMultiplier = staggerMultiplier;
			StaminaRateMultiplier = staminaRateMultiplier;
			AnimationSpeedMultiplier = animationSpeedMultiplier;
			RecoveryAnimationSpeedMultiplier = recoveryAnimationSpeedMultiplier;
			BlockCancelMode = blockCancelMode;
			BlockCancelAnimationSpeedMultiplier = blockCancelAnimationSpeedMultiplier;
			HyperArmorMode = hyperArmorMode;
			DamageTakenMultiplier = damageTakenMultiplier;
			StaggerTakenMultiplier = staggerTakenMultiplier;
			KnockbackTakenMultiplier = knockbackTakenMultiplier;
			PvpDamageTakenMultiplier = pvpDamageTakenMultiplier;
			PvpStaggerTakenMultiplier = pvpStaggerTakenMultiplier;
			PvpKnockbackTakenMultiplier = pvpKnockbackTakenMultiplier;
			CounterDamageEnabled = counterDamageEnabled;
			CounterDamageMultiplier = counterDamageMultiplier;
			PvpCounterDamageMultiplier = pvpCounterDamageMultiplier;
			HitStopDurationMultiplier = hitStopDurationMultiplier;
			PvpHitStopDurationMultiplier = pvpHitStopDurationMultiplier;
			ChopDamageMultiplier = chopDamageMultiplier;
			PickaxeDamageMultiplier = pickaxeDamageMultiplier;
			BackstabDamageMultiplier = backstabDamageMultiplier;
			MovementSpeedMultiplier = movementSpeedMultiplier;
			MovementApplicationMode = movementApplicationMode;
			RotationFactor = rotationFactor;
			LockRotationAfterAttackTrigger = lockRotationAfterAttackTrigger;
			PvpDamageMultiplier = pvpDamageMultiplier;
			PvpStaggerMultiplier = pvpStaggerMultiplier;
			PvpCanBeParried = pvpCanBeParried;
			PvpStaggerDurationSeconds = pvpStaggerDurationSeconds;
			PvpKnockbackForceMultiplier = pvpKnockbackForceMultiplier;
			KnockbackForceMultiplier = knockbackForceMultiplier;
			AdrenalineMultiplier = adrenalineMultiplier;
			LungeDistanceMultiplier = lungeDistanceMultiplier;
			LungeApplicationMode = lungeApplicationMode;
			StartNoiseMultiplier = startNoiseMultiplier;
			HitNoiseMultiplier = hitNoiseMultiplier;
			RangeMultiplier = rangeMultiplier;
			RayWidthMultiplier = rayWidthMultiplier;
			HitboxHeightMultiplier = hitboxHeightMultiplier;
			OffsetMultiplier = offsetMultiplier;
			HitboxType = hitboxType;
			AngleMultiplier = angleMultiplier;
			MultiTargetDamagePenalty = multiTargetDamagePenalty;
		}
	}

	/// <summary>
	/// Holds a category and exactly one backing entry: either the full JumpAttackUsed enum or the
	/// reduced JumpAttackUsedBasic enum, depending on which constructor was used.
	/// </summary>
	internal sealed class JumpAttackUsedSetting
	{
		private readonly WeaponCategory _category;

		private readonly ConfigEntry<JumpAttackUsed> _fullEntry;

		private readonly ConfigEntry<JumpAttackUsedBasic> _basicEntry;

		/// <summary>
		/// Reads prefer the full entry and normalize its value for the category. Otherwise the
		/// basic entry's value is converted to the full enum. With neither entry, the category
		/// default is returned.
		/// </summary>
		public JumpAttackUsed Value
		{
			get
			{
				if (_fullEntry != null)
				{
					// Normalizing on read as well as on write keeps a value edited directly in the
					// config file within what the category accepts.
					return NormalizeJumpAttackUsed(_category, _fullEntry.Value);
				}
				if (_basicEntry == null)
				{
					return DefaultJumpAttackUsed(_category);
				}
				return ToFullJumpAttackUsed(_basicEntry.Value);
			}
			set
			{
				// The incoming value is normalized against the category before storage, so both
				// entry kinds receive the same adjusted choice.
				JumpAttackUsed jumpAttackUsed = NormalizeJumpAttackUsed(_category, value);
				if (_fullEntry != null)
				{
					_fullEntry.Value = jumpAttackUsed;
				}
				else if (_basicEntry != null)
				{
					// The basic entry can hold only the reduced enum, so the normalized full value
					// is converted down. A later read converts it back with ToFullJumpAttackUsed.
					_basicEntry.Value = ToBasicJumpAttackUsed(jumpAttackUsed);
				}
			}
		}

		/// <summary>
		/// Category-aware setting backed by the full enum. _basicEntry stays null.
		/// </summary>
		public JumpAttackUsedSetting(WeaponCategory category, ConfigEntry<JumpAttackUsed> fullEntry)
		{
			_category = category;
			_fullEntry = fullEntry;
		}

		/// <summary>
		/// Category-aware setting backed by the basic enum. _fullEntry stays null, so reads use
		/// ToFullJumpAttackUsed.
		/// </summary>
		public JumpAttackUsedSetting(WeaponCategory category, ConfigEntry<JumpAttackUsedBasic> basicEntry)
		{
			_category = category;
			_basicEntry = basicEntry;
		}
	}

	internal sealed partial class JumpAttackConfig
	{
		public ConfigEntry<bool> Enabled { get; }

		/// <summary>
		/// Unlike RunningAttackConfig, which uses a plain ConfigEntry here, the jump attack choice
		/// goes through JumpAttackUsedSetting so it is normalized for the weapon category.
		/// </summary>
		public JumpAttackUsedSetting UsedAttack { get; }

		public ConfigEntry<float> DamageMultiplier { get; }

		public ConfigEntry<float> StaggerMultiplier { get; }

		public ConfigEntry<float> StaminaRateMultiplier { get; }

		public ConfigEntry<float> AnimationSpeedMultiplier { get; }

		public ConfigEntry<float> RecoveryAnimationSpeedMultiplier { get; }

		public ConfigEntry<BlockCancelMode> BlockCancelMode { get; }

		public ConfigEntry<float> BlockCancelAnimationSpeedMultiplier { get; }

		public ConfigEntry<HyperArmorMode> HyperArmorMode { get; }

		public ConfigEntry<float> DamageTakenMultiplier { get; }

		public ConfigEntry<float> StaggerTakenMultiplier { get; }

		public ConfigEntry<float> KnockbackTakenMultiplier { get; }

		public ConfigEntry<float> PvpDamageTakenMultiplier { get; }

		public ConfigEntry<float> PvpStaggerTakenMultiplier { get; }

		public ConfigEntry<float> PvpKnockbackTakenMultiplier { get; }

		public ConfigEntry<bool> CounterDamageEnabled { get; }

		public ConfigEntry<float> CounterDamageMultiplier { get; }

		public ConfigEntry<float> PvpCounterDamageMultiplier { get; }

		public ConfigEntry<float> HitStopDurationMultiplier { get; }

		public ConfigEntry<float> PvpHitStopDurationMultiplier { get; }

		public ConfigEntry<float> ChopDamageMultiplier { get; }

		public ConfigEntry<float> PickaxeDamageMultiplier { get; }

		public ConfigEntry<float> BackstabDamageMultiplier { get; }

		public ConfigEntry<float> MovementSpeedMultiplier { get; }

		public ConfigEntry<AttackMovementApplicationMode> MovementApplicationMode { get; }

		public ConfigEntry<float> RotationFactor { get; }

		public ConfigEntry<bool> LockRotationAfterAttackTrigger { get; }

		public ConfigEntry<float> PvpDamageMultiplier { get; }

		public ConfigEntry<float> PvpStaggerMultiplier { get; }

		public ConfigEntry<bool> PvpCanBeParried { get; }

		public ConfigEntry<float> PvpStaggerDurationSeconds { get; }

		public ConfigEntry<float> PvpKnockbackForceMultiplier { get; }

		public ConfigEntry<float> KnockbackForceMultiplier { get; }

		public ConfigEntry<float> AdrenalineMultiplier { get; }

		public ConfigEntry<float> LungeDistanceMultiplier { get; }

		public ConfigEntry<LungeApplicationMode> LungeApplicationMode { get; }

		public ConfigEntry<float> StartNoiseMultiplier { get; }

		public ConfigEntry<float> HitNoiseMultiplier { get; }

		public ConfigEntry<float> RangeMultiplier { get; }

		public ConfigEntry<float> RayWidthMultiplier { get; }

		public ConfigEntry<float> HitboxHeightMultiplier { get; }

		public ConfigEntry<float> OffsetMultiplier { get; }

		public ConfigEntry<AttackHitboxType> HitboxType { get; }

		/// <summary>
		/// Here AngleMultiplier is a direct ConfigEntry, whereas RunningAttackConfig exposes it as
		/// a Setting&lt;float&gt;. Code that handles both groups must read them differently.
		/// </summary>
		public ConfigEntry<float> AngleMultiplier { get; }

		public ConfigEntry<AttackMultiTargetDamagePenaltyMode> MultiTargetDamagePenalty { get; }
	}
}
