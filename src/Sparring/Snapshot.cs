/*
 * Builds a serializable record of a sparring partner's stats, skills and equipped items, and
 * checks and completes one before use. Capture takes numbers either from the given player or from
 * the game's Player prefab. It clones the chosen gear into an 8 by 4 inventory stored as a base64
 * string. ValidateCapture bounds every field, and Authorize rebuilds what the stat and gear modes
 * don't copy, then stamps the creator ids. RestoreInventory loads that string onto an actor and
 * re-equips items, and RefreshEquipmentModifiers sums the equipped items' stamina modifiers into
 * the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ZendeTra.Sparring
{
    [Serializable]
    sealed class Snapshot
    {
        public StatMode Stats;
        public GearMode Gear;
        public Character.Faction Faction;
        public bool InfiniteStamina;
        public bool FrozenArmor;
        /// <summary>
        /// Creator and CreatorPeer are 0 when Capture runs without identity, and Authorize
        /// overwrites both.
        /// </summary>
        public long Creator;
        public long CreatorPeer;
        /// <summary>
        /// ValidateCapture rejects any version other than 1.
        /// </summary>
        public int Version=1;
        public float Health,MaxHealth,Stamina,MaxStamina,Eitr,MaxEitr;
        /// <summary>
        /// Base64 of a saved Inventory package; it stays empty for FallenWarrior gear.
        /// </summary>
        public string Inventory="";
        /// <summary>
        /// SkillIds and SkillLevels are parallel lists and must have the same length.
        /// </summary>
        public List<int> SkillIds=new List<int>();
        public List<float> SkillLevels=new List<float>();
        /// <summary>
        /// This is the player's body armor that the copied items don't explain, kept only when
        /// armor is frozen.
        /// </summary>
        public float ArmorOffset;
        public float StaggerFactor;
        public float Speed,RunSpeed,WalkSpeed,CrouchSpeed,Acceleration,TurnSpeed,RunTurnSpeed,JumpForce,JumpStamina;
        public float StaminaRegen=5,StaminaCurve=1,StaminaDelay=1,EitrRegen=5,EitrDelay=1,DodgeCost=10,BlockDrain=25,PerfectBlockDrain,RunDrain=10;
        /// <summary>
        /// These are sums over equipped items, reset on every RefreshEquipmentModifiers call.
        /// </summary>
        public float MovementModifier,AttackModifier,BlockModifier,DodgeModifier,RunModifier,EitrModifier;
        public float HomeModifier,HeatModifier,JumpModifier,SwimModifier,SneakModifier,MaxAdrenaline;
        public HitData.DamageModifiers DamageModifiers;

        internal bool CustomStats=>Stats!=StatMode.FallenWarrior;
        internal bool CustomGear=>Gear!=GearMode.FallenWarrior;
        /// <summary>
        /// Every public instance float field is found by reflection, so a new float field is
        /// bounds-checked by ValidateCapture automatically.
        /// </summary>
        static readonly FieldInfo[] NetworkFloats=typeof(Snapshot).GetFields(BindingFlags.Instance|BindingFlags.Public).Where(field=>field.FieldType==typeof(float)).ToArray();

        internal static Snapshot Capture(Player player,SpawnOptions options,bool captureIdentity=true)
        {
            options.Validate();
            bool copyPlayer=options.Stats==StatMode.CopyPlayer;
            // The prefab supplies base values for every mode that doesn't copy the player. Without
            // it, capture throws.
            Player baseline=ZNetScene.instance.GetPrefab("Player")?.GetComponent<Player>();
            if(!baseline)throw new InvalidOperationException("Valheim's Player prefab is unavailable.");
            Player stats=copyPlayer?player:baseline;
            // Without CopyPlayer, health starts at 0 and stamina and eitr take the prefab's base
            // values. The movement and regen numbers come from the prefab.
            Snapshot snapshot=new Snapshot
            {
                Stats=options.Stats,Gear=options.Gear,Faction=options.Faction,
                Creator=captureIdentity?player.GetPlayerID():0,InfiniteStamina=options.InfiniteStamina,
                CreatorPeer=captureIdentity?ZNet.GetUID():0,
                MaxHealth=copyPlayer?player.GetMaxHealth():0,Health=copyPlayer?player.GetHealth():0,
                MaxStamina=copyPlayer?player.GetMaxStamina():Native.BaseStamina(baseline),
                Stamina=copyPlayer?player.GetStamina():Native.BaseStamina(baseline),
                MaxEitr=copyPlayer?player.GetMaxEitr():Native.BaseEitr(baseline),
                Eitr=copyPlayer?player.GetEitr():Native.BaseEitr(baseline),
                StaggerFactor=stats.m_staggerDamageFactor,
                Speed=stats.m_speed,RunSpeed=stats.m_runSpeed,WalkSpeed=stats.m_walkSpeed,
                CrouchSpeed=stats.m_crouchSpeed,Acceleration=stats.m_acceleration,
                TurnSpeed=stats.m_turnSpeed,RunTurnSpeed=stats.m_runTurnSpeed,
                JumpForce=stats.m_jumpForce,JumpStamina=stats.m_jumpStaminaUsage,
                StaminaRegen=stats.m_staminaRegen,StaminaCurve=stats.m_staminaRegenTimeMultiplier,
                StaminaDelay=stats.m_staminaRegenDelay,EitrRegen=stats.m_eiterRegen,EitrDelay=stats.m_eitrRegenDelay,
                DodgeCost=stats.m_dodgeStaminaUsage,BlockDrain=stats.m_blockStaminaDrain,
                PerfectBlockDrain=stats.m_perfectBlockStaminaDrain,RunDrain=stats.m_runStaminaDrain,
                DamageModifiers=stats.m_damageModifiers.Clone()
            };
            if(options.Stats==StatMode.Fixed)
            {
                // Fixed mode starts each resource full: Health 150 sets both Health and MaxHealth
                // to 150.
                snapshot.Health=snapshot.MaxHealth=options.Health;
                snapshot.Stamina=snapshot.MaxStamina=options.Stamina;
                snapshot.Eitr=snapshot.MaxEitr=options.Eitr;
            }
            if(options.InfiniteStamina)
            {
                // With infinite stamina, the pool is at least 1 and starts full, so a base of 0
                // becomes 1 of 1.
                snapshot.MaxStamina=Mathf.Max(1,snapshot.MaxStamina);
                snapshot.Stamina=snapshot.MaxStamina;
            }
            if(copyPlayer)
            {
                ZendeTraPlugin.SparringBridge.CaptureRegen(player,snapshot);
                foreach(Skills.SkillType skill in Enum.GetValues(typeof(Skills.SkillType)))
                {
                    // None and All are not real skills, so they are left out.
                    if(skill==Skills.SkillType.None||skill==Skills.SkillType.All)continue;
                    snapshot.SkillIds.Add((int)skill);snapshot.SkillLevels.Add(player.GetSkillLevel(skill));
                }
            }
            // FallenWarrior gear keeps Inventory empty and skips the item copy entirely.
            if(options.Gear==GearMode.FallenWarrior)return snapshot;
            Inventory inventory=new Inventory("Sparring snapshot",null,8,4);
            float armorTotal=0;
            List<ItemDrop.ItemData> equipped=new List<ItemDrop.ItemData>();
            if(options.Gear==GearMode.CopyPlayer)
            {
                if(player.RightItem!=null) equipped.Add(player.RightItem);
                // A two-handed weapon can sit in both hands. Contains and the LeftItem check keep
                // it from being added twice.
                if(player.LeftItem!=null&&player.LeftItem!=player.RightItem) equipped.Add(player.LeftItem);
                foreach(var item in player.GetInventory().GetAllItems())
                    if(item.m_equipped&&!equipped.Contains(item)) equipped.Add(item);
            }
            else equipped=GearLoadout.Designated(options,id=>ObjectDB.instance.GetItemPrefab(id));
            foreach(var source in equipped)
            {
                var clone=Native.CloneItem(source);
                clone.m_equipped=true;
                // A loadout that doesn't fit the 8 by 4 grid aborts the capture rather than
                // dropping items.
                if(!inventory.AddItem(clone))throw new InvalidOperationException("Equipped loadout exceeds snapshot inventory capacity.");
                if(IsArmor(source))armorTotal+=source.GetArmor();
            }
            snapshot.FrozenArmor=copyPlayer&&options.Gear==GearMode.CopyPlayer;
            // Body armor 50 with copied pieces summing to 44 gives an offset of 6.
            snapshot.ArmorOffset=snapshot.FrozenArmor?player.GetBodyArmor()-armorTotal:0;
            snapshot.Inventory=SaveInventory(inventory);
            return snapshot;
        }
        /// <summary>
        /// Shoulder items count as armor here, alongside helmet, chest and legs.
        /// </summary>
        internal static bool IsArmor(ItemDrop.ItemData item)=>item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Helmet||
            item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Chest||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Legs||
            item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shoulder;
        internal static string SaveInventory(Inventory inventory)
        {var package=new ZPackage();inventory.Save(package);return Convert.ToBase64String(package.GetArray());}
        internal static void RestoreInventory(Humanoid actor,string saved)
        {
            // Everything is unequipped before Load replaces the contents, so no old item stays
            // equipped.
            foreach(var old in actor.GetInventory().GetAllItems().ToArray())actor.UnequipItem(old,false);
            actor.GetInventory().Load(new ZPackage(Convert.FromBase64String(saved)));
            foreach(var item in actor.GetInventory().GetAllItems().ToArray())
            {
                // The saved flag is read and cleared. Only items that had it are equipped again
                // through EquipItem, and native rejection throws. The damage modifier list is
                // copied into a new list for each item.
                bool equip=item.m_equipped;item.m_equipped=false;
                item.m_shared=(ItemDrop.ItemData.SharedData)Native.CloneShared(item.m_shared);item.m_shared.m_damageModifiers=new List<HitData.DamageModPair>(item.m_shared.m_damageModifiers);
                if(equip&&!actor.EquipItem(item,false))throw new InvalidOperationException("Native equipment rules rejected "+item.m_shared.m_name+".");
            }
        }
        internal void RefreshEquipmentModifiers(Inventory inventory)
        {
            MovementModifier=AttackModifier=BlockModifier=DodgeModifier=RunModifier=EitrModifier=0;
            HomeModifier=HeatModifier=JumpModifier=SwimModifier=SneakModifier=MaxAdrenaline=0;
            foreach(var item in inventory.GetAllItems())
            {
                // Ammo is left out of all sums. Eitr regen counts only from armor pieces.
                if(!item.m_equipped||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo||item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.AmmoNonEquipable)continue;
                var share=item.m_shared;
                MovementModifier+=share.m_movementModifier;AttackModifier+=share.m_attackStaminaModifier;
                BlockModifier+=share.m_blockStaminaModifier;DodgeModifier+=share.m_dodgeStaminaModifier;
                RunModifier+=share.m_runStaminaModifier;HomeModifier+=share.m_homeItemsStaminaModifier;
                HeatModifier+=share.m_heatResistanceModifier;JumpModifier+=share.m_jumpStaminaModifier;
                SwimModifier+=share.m_swimStaminaModifier;SneakModifier+=share.m_sneakStaminaModifier;
                MaxAdrenaline+=share.m_maxAdrenaline;if(IsArmor(item))EitrModifier+=share.m_eitrRegenModifier;
            }
        }
        internal void ValidateCapture(SpawnOptions options)
        {
            // Mode fields must match the requested options. At most 128 skills are allowed, and
            // the encoded inventory may be up to 393216 characters.
            if(Version!=1||Stats!=options.Stats||Gear!=options.Gear||Faction!=options.Faction||
                InfiniteStamina!=options.InfiniteStamina||SkillIds==null||SkillLevels==null||
                SkillIds.Count!=SkillLevels.Count||SkillIds.Count>128||Inventory==null||Inventory.Length>393216)
                throw new ArgumentException("Invalid sparring capture.");
            foreach(var field in NetworkFloats)
            {
                float value=(float)field.GetValue(this);
                // Each float must be finite with magnitude at most 1,000,000, so NaN or 1e7 are
                // rejected.
                if(!DefenseRules.Finite(value)||Mathf.Abs(value)>1000000)throw new ArgumentException("Invalid sparring capture number.");
            }
            // Copied resources must be consistent: health above 0 and not above its max, and
            // stamina and eitr not above theirs.
            if(Stats==StatMode.CopyPlayer&&(Health<=0||MaxHealth<=0||Health>MaxHealth||MaxStamina<0||MaxEitr<0||
                Stamina>MaxStamina||Eitr>MaxEitr))throw new ArgumentException("Invalid sparring capture resources.");
            for(int i=0;i<SkillIds.Count;i++)
            {
                if(!Enum.IsDefined(typeof(Skills.SkillType),SkillIds[i])||!DefenseRules.Finite(SkillLevels[i])||
                    SkillLevels[i]<0||SkillLevels[i]>100)throw new ArgumentException("Invalid sparring capture skill.");
                // The pairwise scan is quadratic but bounded by the 128-skill limit.
                for(int j=0;j<i;j++)if(SkillIds[i]==SkillIds[j])throw new ArgumentException("Duplicate sparring capture skill.");
            }
            if(Gear==GearMode.CopyPlayer)
            {
                var package=new ZPackage(Convert.FromBase64String(Inventory));
                // A copied inventory must start with int 110 followed by a ushort of at most 32.
                if(package.ReadInt()!=110||package.ReadUShort()>32)throw new ArgumentException("Invalid sparring capture inventory.");
            }
        }
        internal static Snapshot Authorize(Snapshot captured,SpawnOptions options,long creator,long peer)
        {
            if(captured==null)throw new ArgumentException("Missing sparring capture.");
            captured.ValidateCapture(options);
            var snapshot=captured;
            // Unless stats are copied, the captured numbers are discarded and rebuilt from the
            // prefab without identity or gear.
            if(options.Stats!=StatMode.CopyPlayer)
                snapshot=Capture(ZNetScene.instance.GetPrefab("Player").GetComponent<Player>(),new SpawnOptions{
                    Stats=options.Stats,Gear=GearMode.FallenWarrior,Faction=options.Faction,
                    Health=options.Health,Stamina=options.Stamina,Eitr=options.Eitr,
                    InfiniteStamina=options.InfiniteStamina},false);
            // With CopyPlayer stats, snapshot is the captured object itself, so these writes
            // change it in place.
            snapshot.Gear=options.Gear;snapshot.Faction=options.Faction;snapshot.InfiniteStamina=options.InfiniteStamina;
            snapshot.Creator=creator;snapshot.CreatorPeer=peer;
            // Armor is frozen only when both stats and gear are copied, and otherwise the offset
            // is zeroed.
            snapshot.FrozenArmor=options.Stats==StatMode.CopyPlayer&&options.Gear==GearMode.CopyPlayer;
            if(!snapshot.FrozenArmor)snapshot.ArmorOffset=0;
            if(options.Gear==GearMode.CopyPlayer)snapshot.Inventory=captured.Inventory;
            else if(options.Gear==GearMode.FallenWarrior)snapshot.Inventory="";
            else
            {
                // Never trust captured item loadouts for designated gear.
                Inventory inventory=new Inventory("Sparring snapshot",null,8,4);
                foreach(var item in GearLoadout.Designated(options,id=>ObjectDB.instance.GetItemPrefab(id)))
                    if(!inventory.AddItem(item))throw new ArgumentException("Sparring equipment does not fit the snapshot.");
                snapshot.Inventory=SaveInventory(inventory);
            }
            return snapshot;
        }
    }
}
