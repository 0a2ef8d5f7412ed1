/*
 * Turns a spawned Fallen Warrior humanoid into a sparring partner whose stats, skills, stamina,
 * eitr and inventory come from a JSON snapshot stored on its ZDO rather than from the creature's
 * defaults. The server spawns and configures the body, then hands ownership to the creator's peer.
 * On every client, Harmony patches on Humanoid Awake and Start recognise the snapshot key, attach
 * a Partner and run its Initialize in place of vanilla Start. The owner's FixedUpdate regenerates
 * resources and publishes them, with timers and inventory, to the ZDO, so that a new owner can
 * resume from them. The remaining patches send damage, stat, skill, stamina and eitr calls for
 * registered, ready partners to the snapshot values, gated by TryGet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ZendeTra.Sparring
{
    internal sealed class Partner : MonoBehaviour
    {
        /// <summary>
        /// The JSON snapshot is stored on the ZDO under this key. A non-empty string here is what
        /// the Awake and Start patches test to recognise a partner. GetStableHashCode yields the
        /// same int on every peer.
        /// </summary>
        internal static readonly int Marker = "GCO.Sparring.v1".GetStableHashCode();
        /// <summary>
        /// These keys hold the serialized inventory and the remaining regen delays. The owner
        /// publishes them so that a peer taking over ownership continues from the same state.
        /// </summary>
        private static readonly int InventoryKey = "GCO.Sparring.inventory".GetStableHashCode();
        private static readonly int StaminaTimerKey = "GCO.Sparring.staminaDelay".GetStableHashCode();
        private static readonly int EitrTimerKey = "GCO.Sparring.eitrDelay".GetStableHashCode();
        /// <summary>
        /// Lets the patches find the Partner for an actor. Attach adds entries, OnDestroy removes
        /// them and Shutdown clears the map.
        /// </summary>
        internal static readonly Dictionary<Character, Partner> Registry = new Dictionary<Character, Partner>();

        internal Humanoid Actor;
        internal ZNetView View;
        /// <summary>
        /// Deserialized from the ZDO in Initialize and stays null until then.
        /// </summary>
        internal Snapshot Data;
        /// <summary>
        /// Set only after the snapshot passes validation. Until then TryGet rejects the partner, so
        /// every patch falls back to vanilla behaviour.
        /// </summary>
        internal bool Ready;
        /// <summary>
        /// Only the owner's FixedUpdate keeps these values moving. Other peers keep what Initialize
        /// read, and the percentage getters use those values.
        /// </summary>
        internal float Stamina;
        internal float Eitr;
        internal float? PredictedStamina;
        private DodgeMotion dodge;
        private readonly Dictionary<Skills.SkillType, float> skills = new Dictionary<Skills.SkillType, float>();
        /// <summary>
        /// Seconds left before regen resumes. They drop by one fixed step each owner tick, may go
        /// negative, and are published clamped at zero.
        /// </summary>
        private float staminaDelay;
        private float eitrDelay;
        /// <summary>
        /// React sets this one fixed step ahead. FixedUpdate drops the block once the time passes.
        /// </summary>
        private float releaseGuardAt;
        /// <summary>
        /// Limits inventory writes to the ZDO to at most one per second.
        /// </summary>
        private float saveAt;
        /// <summary>
        /// Ownership as seen on the previous step. FixedUpdate compares it with the current
        /// ownership to detect a handover.
        /// </summary>
        private bool wasOwner;
        /// <summary>
        /// Equipment changes need the modifiers recomputed and the inventory saved. Durability
        /// changes only need the save.
        /// </summary>
        private bool equipmentDirty;
        private bool inventoryDirty;
        private MonsterAI ai;

        internal bool DodgeInvulnerable
        {
            get => dodge.Invulnerable;
            set => dodge.Invulnerable = value;
        }

        internal bool Rolling => dodge.Rolling;

        internal bool HasEnteredRollAnimation => dodge.SeenAnimation;

        /// <summary>
        /// Succeeds only while sparring is active, the actor is registered and its partner is
        /// Ready. The Unity null check rejects a destroyed component. Callers use partner only when
        /// the result is true.
        /// </summary>
        internal static bool TryGet(Character actor, out Partner partner)
        {
            partner = null;
            return ZendeTraPlugin.DebugSparringActive && Registry.Count != 0 && actor != null &&
                   Registry.TryGetValue(actor, out partner) && partner != null && partner.Ready;
        }

        /// <summary>
        /// Repeated calls return the existing registration. Attach does not initialize:
        /// SpawnOnServer or the Start patch calls Initialize afterwards.
        /// </summary>
        internal static Partner Attach(Humanoid actor)
        {
            if (Registry.TryGetValue(actor, out Partner existing)) return existing;
            Partner created = actor.gameObject.AddComponent<Partner>();
            created.Actor = actor;
            created.View = Native.View(actor);
            Registry.Add(actor, created);
            return created;
        }

        /// <summary>
        /// Chooses a spot four meters ahead along the horizontal facing, rotated to face the
        /// player. Every failure throws an ArgumentException with a translated message. For
        /// example, a player looking straight down has almost no horizontal facing, so world
        /// forward is used instead.
        /// </summary>
        internal static void PrepareSpawn(Player player, out Vector3 position, out Quaternion rotation)
        {
            if (!player || player.IsDead() || player.IsTeleporting() || !ZNetScene.instance)
                throw new ArgumentException(SparringText.T("Enter a world with a living character first."));
            Vector3 forward = player.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < .01f) forward = Vector3.forward;
            forward.Normalize();
            position = player.transform.position + forward * 4f;
            rotation = Quaternion.LookRotation(-forward);
            int solid = LayerMask.GetMask("Default", "static_solid", "piece", "terrain");
            // The ray starts 3 m above the candidate and travels 8 m, so it finds ground between 3
            // m above and 5 m below. The surface normal must have a dot of at least .65 with up,
            // which allows slopes up to roughly 49 degrees.
            if (!Physics.Raycast(position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 8f, solid) ||
                Vector3.Dot(hit.normal, Vector3.up) < .65f)
                throw new ArgumentException(SparringText.T("Find clear, level ground about four meters in front of you."));
            position = hit.point + Vector3.up * .15f;
            int blocked = LayerMask.GetMask("Default", "static_solid", "piece", "character", "character_net", "character_noenv");
            // A capsule of radius .4 with end centres .5 m and 1.5 m above the point covers about
            // 0.1 to 1.9 m of height. Any geometry or character inside it rejects the spot.
            if (Physics.CheckCapsule(position + Vector3.up * .5f, position + Vector3.up * 1.5f, .4f, blocked))
                throw new ArgumentException(SparringText.T("The spawn position is obstructed. Face a clear space."));
        }

        /// <summary>
        /// Works only on the server. It instantiates the prefab, writes the snapshot, initializes
        /// as fresh, aims the AI at the creator if they are enemies, then gives ownership to the
        /// creator's peer and returns the ZDO id. Any exception destroys the partly built object
        /// and rethrows.
        /// </summary>
        internal static ZDOID SpawnOnServer(Snapshot data, Vector3 position, Quaternion rotation)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || !ZendeTraPlugin.DebugSparringActive)
                throw new InvalidOperationException("Only the active server can create sparring partners.");
            GameObject prefab = ZNetScene.instance.GetPrefab("FallenWarrior");
            if (!prefab) throw new ArgumentException(SparringText.T("The Fallen Warrior prefab is unavailable in this Valheim version."));
            GameObject root = null;
            try
            {
                using (WorldScaling.EnterSpawn()) root = UnityEngine.Object.Instantiate(prefab, position, rotation);
                Humanoid actor = root.GetComponent<Humanoid>();
                ZNetView view = Native.View(actor);
                // Ownership is required because the ZDO writes and the fresh publishing in
                // Initialize(true) run only on the owner.
                if (!view || !view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("Cannot own the new partner.");
                // Awake already ran inside Instantiate, before this key existed, so the Awake
                // patch did not attach. The snapshot must be written before Attach and Initialize,
                // because Initialize reads it back from the ZDO.
                view.GetZDO().Set(Marker, JsonUtility.ToJson(data));
                // Marks the object as non-persistent.
                view.GetZDO().Persistent = false;
                Partner partner = Attach(actor);
                partner.Initialize(true);
                Player target = Player.GetPlayer(data.Creator);
                if (target && BaseAI.IsEnemy(actor, target))
                {
                    Native.Target(partner.ai) = target;
                    Native.Alert(partner.ai, true);
                }
                // Ownership moves only after fresh initialization has published resources and
                // inventory. From then on the creator's client runs regeneration and reactions,
                // and the server's FixedUpdate sees the ownership change.
                view.GetZDO().SetOwner(data.CreatorPeer);
                return view.GetZDO().m_uid;
            }
            catch
            {
                if (root) ZNetScene.instance.Destroy(root);
                throw;
            }
        }

        /// <summary>
        /// Runs once, and returns early when already Ready or when the view is invalid. It loads
        /// and checks the snapshot, then overwrites actor fields. fresh is true only from
        /// SpawnOnServer, and in that case the owner also sets health and publishes the starting
        /// resources and inventory.
        /// </summary>
        internal void Initialize(bool fresh)
        {
            if (Ready || !View || !View.IsValid()) return;
            Data = JsonUtility.FromJson<Snapshot>(View.GetZDO().GetString(Marker));
            // Throwing here leaves Ready false, so the partner stays invisible to every patch.
            if (Data == null || Data.Version != 1) throw new InvalidOperationException("Unsupported sparring snapshot.");
            // The skill ids and levels are paired by index in the loop below, so the two lists
            // must have the same length.
            if (!Enum.IsDefined(typeof(Character.Faction), Data.Faction) || Data.SkillIds.Count != Data.SkillLevels.Count)
                throw new InvalidOperationException("Invalid sparring snapshot.");
            ai = Actor.GetComponent<MonsterAI>();
            InitializeBodyCollision();
            Ready = true;
            // If an id appears twice, the later level wins.
            for (int i = 0; i < Data.SkillIds.Count; i++) skills[(Skills.SkillType)Data.SkillIds[i]] = Data.SkillLevels[i];
            Actor.GetComponent<CharacterDrop>()?.SetDropsEnabled(false);
            ai.m_attackPlayerObjects = false;
            // Only the owner changes the despawn setting.
            if (View.IsOwner()) ai.SetDespawnInDay(false);
            Actor.m_name = "$enemy_fallenwarrior";
            Actor.m_faction = Data.Faction;
            Actor.m_group = "";
            Native.Target(ai) = null;
            Actor.m_blockStaminaDrain = Data.BlockDrain;
            Actor.m_perfectBlockStaminaDrain = Data.PerfectBlockDrain;
            if (Data.CustomStats)
            {
                Actor.m_health = Data.MaxHealth;
                Actor.m_staggerDamageFactor = Data.StaggerFactor;
                Actor.m_speed = Data.Speed;
                Actor.m_runSpeed = Data.RunSpeed;
                Actor.m_walkSpeed = Data.WalkSpeed;
                Actor.m_crouchSpeed = Data.CrouchSpeed;
                Actor.m_acceleration = Data.Acceleration;
                Actor.m_turnSpeed = Data.TurnSpeed;
                Actor.m_runTurnSpeed = Data.RunTurnSpeed;
                Actor.m_jumpForce = Data.JumpForce;
                Actor.m_jumpStaminaUsage = Data.JumpStamina;
                Actor.m_damageModifiers = Data.DamageModifiers.Clone();
            }
            // With custom gear, the partner uses the Player prefab's unarmed weapon.
            if (Data.CustomGear) Actor.m_unarmedWeapon = ZNetScene.instance.GetPrefab("Player").GetComponent<Player>().m_unarmedWeapon;
            // An inventory already published to the ZDO takes precedence over the snapshot's. If
            // both are empty, the default items are given instead.
            string inventory = View.GetZDO().GetString(InventoryKey, Data.Inventory);
            if (!string.IsNullOrEmpty(inventory)) Snapshot.RestoreInventory(Actor, inventory);
            else Actor.GiveDefaultItems();
            Data.RefreshEquipmentModifiers(Actor.GetInventory());
            // Inventory changes mark both dirty flags. OnDestroy unsubscribes.
            Actor.GetInventory().m_onChanged += MarkInventoryDirty;
            // Values published by an earlier owner override the snapshot defaults. Timers default
            // to zero, so regen can start at once.
            Stamina = View.GetZDO().GetFloat(ZDOVars.s_stamina, Data.Stamina);
            Eitr = View.GetZDO().GetFloat(ZDOVars.s_eitr, Data.Eitr);
            staminaDelay = View.GetZDO().GetFloat(StaminaTimerKey);
            eitrDelay = View.GetZDO().GetFloat(EitrTimerKey);
            // Only the spawning server writes the starting health and the initial ZDO state.
            if (fresh && View.IsOwner())
            {
                if (Data.CustomStats)
                {
                    Actor.SetMaxHealth(Data.MaxHealth);
                    Actor.SetHealth(Data.Health);
                }
                PublishResources();
                SaveInventory();
            }
            wasOwner = View.IsOwner();
        }

        /// <summary>
        /// Initialize calls this. It picks the collider layer from ownership at that moment:
        /// "character" for the owner and "character_net" otherwise.
        /// </summary>
        internal void InitializeBodyCollision()
        {
            Actor.GetCollider().gameObject.layer = LayerMask.NameToLayer(View.IsOwner() ? "character" : "character_net");
        }

        private void FixedUpdate()
        {
            if (!Ready || !View.IsValid()) return;
            // When sparring is switched off, the owner destroys the networked object and
            // non-owners only stop updating.
            if (!ZendeTraPlugin.DebugSparringActive)
            {
                if (View.IsOwner() && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
                return;
            }
            bool owner = View.IsOwner();
            // On any handover the dodge is stopped. A peer that gains ownership reloads the
            // published resources, timers and inventory, so it continues from the previous owner's
            // state.
            if (owner != wasOwner)
            {
                StopDodge();
                if (owner)
                {
                    Stamina = View.GetZDO().GetFloat(ZDOVars.s_stamina, Data.Stamina);
                    Eitr = View.GetZDO().GetFloat(ZDOVars.s_eitr, Data.Eitr);
                    staminaDelay = View.GetZDO().GetFloat(StaminaTimerKey);
                    eitrDelay = View.GetZDO().GetFloat(EitrTimerKey);
                    string synchronized = View.GetZDO().GetString(InventoryKey);
                    if (!string.IsNullOrEmpty(synchronized)) Snapshot.RestoreInventory(Actor, synchronized);
                }
                wasOwner = owner;
            }
            if (!owner || Actor.IsDead()) return;
            // Infinite stamina pins the pool to its maximum on every step.
            if (Data.InfiniteStamina) Stamina = Data.MaxStamina;
            if (equipmentDirty)
            {
                Data.RefreshEquipmentModifiers(Actor.GetInventory());
                equipmentDirty = false;
            }
            // releaseGuardAt starts at zero, so any block state outside React's one-step window is
            // cleared on the next owner step.
            if (Native.Blocking(Actor) && Time.time >= releaseGuardAt)
            {
                Native.Blocking(Actor) = false;
                Native.UpdateBlock(Actor, 0f);
            }
            dodge.Update(Actor);
            float dt = Time.fixedDeltaTime;
            staminaDelay -= dt;
            eitrDelay -= dt;
            // No regen while attacking or rolling, or while swimming off the ground.
            if (!Actor.InAttack() && !Rolling && (!Actor.IsSwimming() || Actor.IsOnGround()))
            {
                // Blocking cuts regen to 80%.
                float actionFactor = Actor.IsBlocking() ? .8f : 1f;
                float sourceRegen = 1f;
                Actor.GetSEMan().ModifyStaminaRegen(ref sourceRegen);
                float baseRegen = ZendeTraPlugin.SparringBridge.StaminaRegen(this);
                if (staminaDelay <= 0f && Data.MaxStamina > 0f)
                    Stamina = Mathf.Min(Data.MaxStamina, Stamina + baseRegen * actionFactor * sourceRegen * dt * Game.m_staminaRegenRate);
                float eitrSourceRegen = 1f;
                Actor.GetSEMan().ModifyEitrRegen(ref eitrSourceRegen);
                if (eitrDelay <= 0f && Data.MaxEitr > 0f)
                    Eitr = Mathf.Min(Data.MaxEitr, Eitr + ZendeTraPlugin.SparringBridge.EitrRegen(Data.EitrRegen) * (2f - Eitr / Data.MaxEitr) * actionFactor * (eitrSourceRegen + Data.EitrModifier) * dt);
            }
            // Resources are written every owner step, so other peers see current values.
            PublishResources();
            // While dirty, the inventory is saved at most once per second.
            if (inventoryDirty && Time.time >= saveAt)
            {
                SaveInventory();
                saveAt = Time.time + 1f;
            }
        }

        /// <summary>
        /// Runs only on the owner and ignores zero, non-finite or infinite-stamina cases. The
        /// bridge computes the new pool. The regen delay restarts and the values are published at
        /// once rather than on the next step.
        /// </summary>
        internal void SpendStamina(float amount)
        {
            if (!View.IsOwner() || !DefenseRules.Finite(amount) || amount == 0f || Data.InfiniteStamina) return;
            Stamina = ZendeTraPlugin.SparringBridge.AfterStaminaSpend(this, amount);
            staminaDelay = ZendeTraPlugin.SparringBridge.StaminaDelay;
            PublishResources();
        }

        /// <summary>
        /// Clamps to the range 0 to MaxStamina, so a negative amount drains the pool. The next
        /// FixedUpdate publishes the change.
        /// </summary>
        internal void AddStamina(float amount)
        {
            if (View.IsOwner() && DefenseRules.Finite(amount) && !Data.InfiniteStamina) Stamina = Mathf.Clamp(Stamina + amount, 0f, Data.MaxStamina);
        }

        /// <summary>
        /// Unlike stamina, eitr has no infinite mode to skip. Each spend restarts the snapshot's
        /// eitr delay and publishes immediately.
        /// </summary>
        internal void SpendEitr(float amount)
        {
            if (!View.IsOwner() || !DefenseRules.Finite(amount) || amount == 0f) return;
            Eitr = DefenseRules.Spend(Eitr, amount, Game.m_eitrRate);
            eitrDelay = Data.EitrDelay;
            PublishResources();
        }

        /// <summary>
        /// A skill missing from the snapshot counts as level 0.
        /// </summary>
        internal float Skill(Skills.SkillType type) => skills.TryGetValue(type, out float value) ? value : 0f;

        /// <summary>
        /// Adds the armor of equipped armor items to the snapshot's offset. Status-effect mods
        /// apply unless armor is frozen, and the result never drops below zero.
        /// </summary>
        internal float Armor()
        {
            float total = Data.ArmorOffset;
            foreach (ItemDrop.ItemData item in Actor.GetInventory().GetAllItems())
                if (item.m_equipped && Snapshot.IsArmor(item)) total += item.GetArmor();
            if (!Data.FrozenArmor) Actor.GetSEMan().ApplyArmorMods(ref total);
            return Mathf.Max(0f, total);
        }

        /// <summary>
        /// For example, if the bridge returns 10 with MovementModifier -.1 and DodgeModifier 0, the
        /// cost is 11. Status effects then adjust it, and a dodge skill factor of .5 scales it by
        /// .75, giving 8.25.
        /// </summary>
        internal float DodgeCost()
        {
            float cost = ZendeTraPlugin.SparringBridge.DodgeCost(Data.DodgeCost) *
                         (1f - Data.MovementModifier + Data.DodgeModifier);
            Actor.GetSEMan().ModifyDodgeStaminaUsage(cost, ref cost, true);
            return cost * Mathf.Lerp(1f, .5f, Actor.GetSkillFactor(Skills.SkillType.Dodge));
        }

        /// <summary>
        /// Timers are clamped at zero before writing, so other peers never see a negative
        /// countdown.
        /// </summary>
        private void PublishResources()
        {
            View.GetZDO().Set(ZDOVars.s_stamina, Stamina);
            View.GetZDO().Set(ZDOVars.s_eitr, Eitr);
            View.GetZDO().Set(StaminaTimerKey, Mathf.Max(0f, staminaDelay));
            View.GetZDO().Set(EitrTimerKey, Mathf.Max(0f, eitrDelay));
        }

        internal void MarkInventoryDirty()
        {
            equipmentDirty = true;
            inventoryDirty = true;
        }

        internal void MarkDurabilityDirty() => inventoryDirty = true;

        private void SaveInventory()
        {
            View.GetZDO().Set(InventoryKey, Snapshot.SaveInventory(Actor.GetInventory()));
            inventoryDirty = false;
        }

        /// <summary>
        /// Decides, before damage applies, whether to guard, dodge or do nothing. It forces the
        /// block state just long enough to ask whether a guard would hold, and the finally block
        /// restores both block fields even if the probe throws.
        /// </summary>
        internal void React(HitData hit)
        {
            if (!DodgeMotion.CanReact(Actor, hit, Rolling)) return;
            ItemDrop.ItemData shield = Native.Blocker(Actor);
            // A shield counts only for a blockable hit with a blocker that has durability left or
            // uses none. When the bridge is active the actor must also be on the ground.
            bool hasShield = hit.m_blockable && shield != null && (!shield.m_shared.m_useDurability ||
                            shield.m_durability > 0f) && (!ZendeTraPlugin.SparringBridge.Active || Actor.IsOnGround());
            float blockTimer = Native.BlockTimer(Actor);
            bool alreadyBlocking = Native.Blocking(Actor);
            bool perfect = false;
            try
            {
                if (hasShield)
                {
                    Native.Blocking(Actor) = true;
                    // The probe starts a fresh guard's timer at 0, while the real guard below uses
                    // -1. In both cases the timer is left alone when a guard already exists.
                    if (!alreadyBlocking) Native.BlockTimer(Actor) = 0f;
                    // Actor.IsBlocking() decides whether the forced state really counts as a
                    // guard.
                    hasShield = Actor.IsBlocking();
                    if (hasShield) perfect = GuardPrediction.WouldHold(this, hit, shield);
                }
            }
            catch (Exception error) { ZendeTraPlugin.SparringBridge.ReportPredictionFailure(error); }
            finally
            {
                Native.Blocking(Actor) = alreadyBlocking;
                Native.BlockTimer(Actor) = blockTimer;
            }
            float cost = DodgeCost();
            // A dodge is affordable only on the ground, with a finite non-negative cost that the
            // bridge says the stamina pool covers.
            bool affordable = Actor.IsOnGround() && DefenseRules.Finite(cost) && cost >= 0f &&
                              ZendeTraPlugin.SparringBridge.HasStamina(this, cost);
            // Any action other than Guard or Dodge leaves the hit untouched.
            switch (DefenseRules.Choose(false, hasShield, perfect, hit.m_dodgeable, affordable))
            {
                case DefenseAction.Guard:
                    Native.Blocking(Actor) = true;
                    if (!alreadyBlocking) Native.BlockTimer(Actor) = -1f;
                    Native.UpdateBlock(Actor, 0f);
                    // The guard lasts one fixed step, after which FixedUpdate releases it.
                    releaseGuardAt = Time.time + Time.fixedDeltaTime;
                    break;
                case DefenseAction.Dodge:
                    dodge.Begin(Actor, hit);
                    // Stamina is charged after the dodge begins, using the cost computed above.
                    SpendStamina(cost);
                    break;
            }
        }

        internal bool IsInvulnerable() => dodge.IsInvulnerable(Actor);

        internal void StopDodge() => dodge.Stop(Actor);

        /// <summary>
        /// Iterates over a copy, because destruction triggers OnDestroy, which removes entries. The
        /// owner destroys the networked object, while other peers remove only the component and
        /// leave the creature.
        /// </summary>
        internal static void Shutdown()
        {
            foreach (Partner partner in new List<Partner>(Registry.Values))
            {
                if (!partner) continue;
                if (partner.View && partner.View.IsValid() && partner.View.IsOwner() && ZNetScene.instance)
                    ZNetScene.instance.Destroy(partner.gameObject);
                else UnityEngine.Object.Destroy(partner);
            }
            Registry.Clear();
        }

        private void OnDestroy()
        {
            // The reference check covers a component destroyed before Attach assigned Actor. The
            // Unity check skips unsubscribing when the actor itself is already gone, but the entry
            // is still removed.
            if ((object)Actor == null) return;
            if (Actor) Actor.GetInventory().m_onChanged -= MarkInventoryDirty;
            Registry.Remove(Actor);
        }
    }

    /// <summary>
    /// Attaches to any non-player humanoid whose ZDO carries the snapshot key. Initialization waits
    /// for Start.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Awake")]
    internal static class AwakePatch
    {
        private static void Postfix(Humanoid __instance)
        {
            if (!ZendeTraPlugin.DebugSparringActive) return;
            ZNetView view = Native.View(__instance);
            if (!(__instance is Player) && view && view.IsValid() && view.GetZDO().GetString(Partner.Marker).Length > 0)
                Partner.Attach(__instance);
        }
    }

    /// <summary>
    /// Replaces vanilla Start for partners by returning false, and runs Initialize instead. It also
    /// attaches instances that Awake did not register. Returning true leaves every other humanoid
    /// untouched.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "Start")]
    internal static class StartPatch
    {
        private static bool Prefix(Humanoid __instance)
        {
            if (!ZendeTraPlugin.DebugSparringActive) return true;
            if (!Partner.Registry.TryGetValue(__instance, out Partner partner))
            {
                ZNetView view = Native.View(__instance);
                if (__instance is Player || !view || !view.IsValid() || view.GetZDO().GetString(Partner.Marker).Length == 0)
                    return true;
                partner = Partner.Attach(__instance);
            }
            partner.Initialize(false);
            return false;
        }
    }

    /// <summary>
    /// Priority -1 places this prefix after default-priority prefixes. If one of them has cancelled
    /// the original, no reaction runs. Registered partners react through React, and other
    /// characters go to the bridge.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class IncomingHitPatch
    {
        [HarmonyPriority(-1)]
        private static void Prefix(Character __instance, HitData hit, bool __runOriginal)
        {
            if (!__runOriginal) return;
            if (Partner.TryGet(__instance, out Partner partner)) partner.React(hit);
            else ZendeTraPlugin.SparringBridge.ReactWarrior(__instance, hit);
        }

        /// <summary>
        /// Finds the single GetBodyArmor call and requires a brfalse two instructions before it. It
        /// then inserts ldarg.0 and a call to UseNativeArmor before that branch, so the branch
        /// tests UseNativeArmor(condition, this). Labels and exception blocks move to the first new
        /// instruction so that jumps still land there. Any other layout throws instead of patching
        /// the wrong spot.
        /// </summary>
        [HarmonyPriority(-1)]
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var armor = AccessTools.Method(typeof(Character), "GetBodyArmor");
            List<(CodeInstruction instruction, int index)> anchors = code
                .Select((instruction, index) => (instruction, index))
                .Where(x => x.instruction.Calls(armor)).ToList();
            if (anchors.Count != 1)
                throw new InvalidOperationException("RPC_Damage armor anchor changed; expected one GetBodyArmor call.");
            int ldarg = anchors[0].index - 2;
            if (ldarg < 1 || code[ldarg].opcode != OpCodes.Brfalse && code[ldarg].opcode != OpCodes.Brfalse_S)
                throw new InvalidOperationException("RPC_Damage armor predicate changed.");
            var replacement = new CodeInstruction(OpCodes.Ldarg_0);
            replacement.labels.AddRange(code[ldarg].labels);
            replacement.blocks.AddRange(code[ldarg].blocks);
            code[ldarg].labels.Clear();
            code[ldarg].blocks.Clear();
            code.InsertRange(ldarg, new[] { replacement,
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(IncomingHitPatch), nameof(UseNativeArmor))) });
            return code;
        }

        /// <summary>
        /// Keeps a true condition unchanged, and forces true for ready partners with custom gear so
        /// the armor step runs for them.
        /// </summary>
        private static bool UseNativeArmor(bool vanilla, Character actor) =>
            vanilla || (Partner.TryGet(actor, out Partner partner) && partner.Data.CustomGear);
    }

    /// <summary>
    /// One postfix serves every getter listed below and dispatches on the patched method's name.
    /// The last two getters are looked up by string name.
    /// </summary>
    [HarmonyPatch]
    internal static class StatGetters
    {
        private static readonly string[] Names =
        {
            nameof(Character.GetMaxStamina), nameof(Character.GetMaxEitr), nameof(Character.GetStaminaPercentage),
            nameof(Character.GetEitrPercentage), nameof(Character.GetBodyArmor), nameof(Character.GetEquipmentMovementModifier),
            nameof(Character.GetEquipmentAttackStaminaModifier), nameof(Character.GetEquipmentBlockStaminaModifier),
            nameof(Character.GetEquipmentDodgeStaminaModifier), nameof(Character.GetEquipmentRunStaminaModifier),
            nameof(Character.GetEquipmentHomeItemModifier), nameof(Character.GetEquipmentHeatResistanceModifier),
            nameof(Character.GetEquipmentJumpStaminaModifier), nameof(Character.GetEquipmentSwimStaminaModifier),
            nameof(Character.GetEquipmentSneakStaminaModifier), nameof(Character.GetEquipmentMaxAdrenaline),
            "GetJogSpeedFactor", "GetRunSpeedFactor"
        };
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods() =>
            Names.Select(name => AccessTools.Method(typeof(Character), name));

        private static void Postfix(Character __instance, System.Reflection.MethodBase __originalMethod, ref float __result)
        {
            if (!Partner.TryGet(__instance, out Partner partner)) return;
            Snapshot data = partner.Data;
            switch (__originalMethod.Name)
            {
                case nameof(Character.GetMaxStamina): __result = data.MaxStamina; break;
                case nameof(Character.GetMaxEitr): __result = data.MaxEitr; break;
                // Divides by at least 1. For example, 50 of 100 gives .5, and MaxStamina 0 divides
                // by 1 instead of 0.
                case nameof(Character.GetStaminaPercentage): __result = partner.Stamina / Mathf.Max(1f, data.MaxStamina); break;
                case nameof(Character.GetEitrPercentage): __result = partner.Eitr / Mathf.Max(1f, data.MaxEitr); break;
                // Without custom gear the vanilla armor result stands.
                case nameof(Character.GetBodyArmor): if (data.CustomGear) __result = partner.Armor(); break;
                case nameof(Character.GetEquipmentMovementModifier): __result = data.MovementModifier; break;
                case nameof(Character.GetEquipmentAttackStaminaModifier): __result = data.AttackModifier; break;
                case nameof(Character.GetEquipmentBlockStaminaModifier): __result = data.BlockModifier; break;
                case nameof(Character.GetEquipmentDodgeStaminaModifier): __result = data.DodgeModifier; break;
                case nameof(Character.GetEquipmentRunStaminaModifier): __result = data.RunModifier; break;
                case nameof(Character.GetEquipmentHomeItemModifier): __result = data.HomeModifier; break;
                case nameof(Character.GetEquipmentHeatResistanceModifier): __result = data.HeatModifier; break;
                case nameof(Character.GetEquipmentJumpStaminaModifier): __result = data.JumpModifier; break;
                case nameof(Character.GetEquipmentSwimStaminaModifier): __result = data.SwimModifier; break;
                case nameof(Character.GetEquipmentSneakStaminaModifier): __result = data.SneakModifier; break;
                case nameof(Character.GetEquipmentMaxAdrenaline): __result = data.MaxAdrenaline; break;
                // For example, MovementModifier -.1 gives a jog factor of .9.
                case "GetJogSpeedFactor": if (data.CustomStats) __result = 1f + data.MovementModifier; break;
                case "GetRunSpeedFactor":
                    // For example, a run skill factor .4 and MovementModifier -.1 give 1.1 * .85 =
                    // .935.
                    if (data.CustomStats) __result = (1f + __instance.GetSkillFactor(Skills.SkillType.Run) * .25f) *
                                                      (1f + data.MovementModifier * 1.5f);
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetSkillLevel))]
    internal static class SkillLevelPatch
    {
        /// <summary>
        /// Returns the snapshot's raw level, so a skill missing from the snapshot reads as 0.
        /// </summary>
        private static void Postfix(Character __instance, Skills.SkillType skillType, ref float __result)
        {
            if (Partner.TryGet(__instance, out Partner partner) && partner.Data.CustomStats) __result = partner.Skill(skillType);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetSkillFactor))]
    internal static class SkillFactorPatch
    {
        private static void Postfix(Character __instance, Skills.SkillType skill, ref float __result)
        {
            // The level is divided by 100 and clamped, so 150 gives 1 and 0 gives 0.
            if (Partner.TryGet(__instance, out Partner partner) && partner.Data.CustomStats)
                __result = Mathf.Clamp01(partner.Skill(skill) / 100f);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetRandomSkillFactor))]
    internal static class RandomSkillPatch
    {
        /// <summary>
        /// Replaces the vanilla roll. For example, skill 50 gives a factor of .7, and the result is
        /// uniform between .55 and .85. Skill 100 gives a range of .85 to 1, and skill 0 gives .25
        /// to .55.
        /// </summary>
        private static bool Prefix(Character __instance, Skills.SkillType skill, ref float __result)
        {
            if (!Partner.TryGet(__instance, out Partner partner) || !partner.Data.CustomStats) return true;
            float factor = Mathf.Lerp(.4f, 1f, Mathf.Clamp01(partner.Skill(skill) / 100f));
            __result = Mathf.Lerp(Mathf.Clamp01(factor - .15f), Mathf.Clamp01(factor + .15f), UnityEngine.Random.value);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.HaveStamina))]
    internal static class HaveStaminaPatch
    {
        [HarmonyPriority(-1)]
        private static void Postfix(Character __instance, float amount, ref bool __result)
        {
            if (Partner.TryGet(__instance, out Partner partner)) __result = ZendeTraPlugin.SparringBridge.HasStamina(partner, amount);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseStamina))]
    internal static class UseStaminaPatch
    {
        /// <summary>
        /// The vanilla method still runs, and the partner's own pool is debited as well.
        /// </summary>
        private static void Postfix(Character __instance, float stamina)
        {
            if (Partner.TryGet(__instance, out Partner partner)) partner.SpendStamina(stamina);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddStamina))]
    internal static class AddStaminaPatch
    {
        private static void Postfix(Character __instance, float v)
        {
            if (Partner.TryGet(__instance, out Partner partner)) partner.AddStamina(v);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.HaveEitr))]
    internal static class HaveEitrPatch
    {
        private static void Postfix(Character __instance, float amount, ref bool __result)
        {
            // Requires strictly more than the amount, so 10 eitr fails a cost of 10.
            if (Partner.TryGet(__instance, out Partner partner)) __result = partner.Eitr > amount;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseEitr))]
    internal static class UseEitrPatch
    {
        private static void Postfix(Character __instance, float eitr)
        {
            if (Partner.TryGet(__instance, out Partner partner)) partner.SpendEitr(eitr);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddEitr))]
    internal static class AddEitrPatch
    {
        private static void Postfix(Character __instance, float v)
        {
            // Runs only on the owner and is clamped to the range 0 to MaxEitr. The next
            // FixedUpdate publishes the change.
            if (Partner.TryGet(__instance, out Partner partner) && partner.View.IsOwner() && DefenseRules.Finite(v))
                partner.Eitr = Mathf.Clamp(partner.Eitr + v, 0f, partner.Data.MaxEitr);
        }
    }
}
