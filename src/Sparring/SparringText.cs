/*
 * Localizes and formats user-facing text, and holds the spawn options and slot rules that turn
 * designated prefab IDs into equipped item clones. Designated validates the options and resolves
 * each slot's prefab. It checks each item with ValidateItem, then the hand pairing, then the
 * ammunition match. Every rule breach throws ArgumentException with a localized message.
 */
using System;
using System.Globalization;

namespace ZendeTra.Sparring
{
    static class SparringText
    {
        internal static string T(string english, params object[] values)
        {
            string localized=GcoText.T(english);
            // string.Format runs only when values are given, so braces in an argument-free message
            // are never parsed as placeholders.
            return values.Length==0?localized:string.Format(CultureInfo.CurrentCulture,localized,values);
        }
    }

    [Serializable]
    sealed class SpawnOptions
    {
        public StatMode Stats=StatMode.CopyPlayer;
        public GearMode Gear=GearMode.CopyPlayer;
        public Character.Faction Faction=Character.Faction.Undead;
        public float Health=100,Stamina=100,Eitr;
        /// <summary>
        /// Each index matches an entry of GearLoadout.Slots and holds that slot's prefab ID.
        /// </summary>
        public string[] Prefabs=new string[GearLoadout.Slots.Length];
        public int Quality=1,AmmoCount=100;
        public bool InfiniteStamina;

        internal void Validate()
        {
            if(!Enum.IsDefined(typeof(StatMode),Stats)||!Enum.IsDefined(typeof(GearMode),Gear)||!Enum.IsDefined(typeof(Character.Faction),Faction))
                throw new ArgumentException(SparringText.T("Choose a valid stats mode, gear mode, and allegiance."));
            // Fixed stats need finite values, with health above 0 and stamina and eitr at least 0.
            // A Health of 0 or NaN is rejected.
            if(Stats==StatMode.Fixed&&(!DefenseRules.Finite(Health)||Health<=0||!DefenseRules.Finite(Stamina)||Stamina<0||!DefenseRules.Finite(Eitr)||Eitr<0))
                throw new ArgumentException(SparringText.T("Health must be greater than zero. Stamina and eitr must be zero or greater. All three must be finite numbers."));
            // The Prefabs length check makes sure every slot index used by Designated exists.
            if(Gear==GearMode.Designated&&(Quality<1||AmmoCount<1||Prefabs.Length!=GearLoadout.Slots.Length))
                throw new ArgumentException(SparringText.T("Item quality and ammo count must be positive whole numbers."));
        }
    }

    static class GearLoadout
    {
        /// <summary>
        /// The array position is the slot number used by Fits, Designated and ValidateItem, with 0
        /// for the weapon and 8 for ammo.
        /// </summary>
        internal static readonly string[] Slots={"Weapon","Offhand","Helmet","Chest","Legs","Cape","Utility","Trinket","Ammo"};

        /// <summary>
        /// The weapon slot also takes torches and tools. The offhand takes shields or torches, and
        /// any other slot number fits nothing.
        /// </summary>
        internal static bool Fits(int slot,ItemDrop.ItemData.ItemType type)=>slot switch
        {
            0=>type==ItemDrop.ItemData.ItemType.OneHandedWeapon||type==ItemDrop.ItemData.ItemType.TwoHandedWeapon||type==ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft||type==ItemDrop.ItemData.ItemType.Bow||type==ItemDrop.ItemData.ItemType.Torch||type==ItemDrop.ItemData.ItemType.Tool,
            1=>type==ItemDrop.ItemData.ItemType.Shield||type==ItemDrop.ItemData.ItemType.Torch,
            2=>type==ItemDrop.ItemData.ItemType.Helmet,
            3=>type==ItemDrop.ItemData.ItemType.Chest,
            4=>type==ItemDrop.ItemData.ItemType.Legs,
            5=>type==ItemDrop.ItemData.ItemType.Shoulder,
            6=>type==ItemDrop.ItemData.ItemType.Utility,
            7=>type==ItemDrop.ItemData.ItemType.Trinket,
            8=>type==ItemDrop.ItemData.ItemType.Ammo||type==ItemDrop.ItemData.ItemType.AmmoNonEquipable,
            _=>false
        };
        internal static void ValidateHands(ItemDrop.ItemData weapon,ItemDrop.ItemData offhand)
        {
            if(offhand==null)return;
            var type=weapon?.m_shared.m_itemType;
            // Any weapon other than one-handed or torch takes both hands, so a two-handed weapon
            // with a shield is rejected.
            if(type!=null&&type!=ItemDrop.ItemData.ItemType.OneHandedWeapon&&type!=ItemDrop.ItemData.ItemType.Torch)
                throw new ArgumentException(SparringText.T("This weapon occupies both hands. Clear the Offhand slot."));
            // A torch in Weapon with a torch in Offhand fails here, as does an offhand torch with
            // no weapon, because the weapon type isn't OneHandedWeapon.
            if(offhand.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Torch&&
                type!=ItemDrop.ItemData.ItemType.OneHandedWeapon)
                throw new ArgumentException(SparringText.T("An offhand torch needs a one-handed weapon. To use a torch alone, put it in Weapon."));
        }
        internal static System.Collections.Generic.List<ItemDrop.ItemData> Designated(SpawnOptions options,Func<string,UnityEngine.GameObject> resolve)
        {
            options.Validate();
            var list=new System.Collections.Generic.List<ItemDrop.ItemData>();
            ItemDrop.ItemData weapon=null,offhand=null;
            for(int i=0;i<Slots.Length;i++)
            {
                // A null, empty or whitespace-only ID leaves its slot empty.
                string id=(options.Prefabs[i]??"").Trim();
                if(id.Length==0)continue;
                var prefab=resolve(id);
                var drop=prefab?prefab.GetComponent<ItemDrop>():null;
                if(!drop)throw new ArgumentException(SparringText.T("Unknown item prefab '{0}'. Use the exact prefab ID.", id));
                var item=Native.CloneItem(drop.m_itemData);
                ValidateItem(i,id,item,options);
                item.m_dropPrefab=prefab;
                item.m_quality=options.Quality;
                // Only the ammo slot takes AmmoCount as its stack. Every other item is a single
                // piece set to full durability for its quality.
                item.m_stack=i==8?options.AmmoCount:1;
                item.m_worldLevel=Game.m_worldLevel;
                item.m_durability=item.GetMaxDurability();
                item.m_equipped=true;
                if(i==0)weapon=item;if(i==1)offhand=item;
                list.Add(item);
            }
            ValidateHands(weapon,offhand);
            // Only slot 8 accepts ammo types, so Find returns that slot's item. A bow with empty
            // Ammo or the wrong ammo type is rejected.
            if(weapon!=null&&!string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
            {
                var ammo=list.Find(item=>item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo||
                    item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.AmmoNonEquipable);
                if(ammo==null||ammo.m_shared.m_ammoType!=weapon.m_shared.m_ammoType)
                    throw new ArgumentException(SparringText.T("Weapon requires matching '{0}' ammunition in Ammo.", weapon.m_shared.m_ammoType));
            }
            return list;
        }
        internal static void ValidateItem(int slot,string id,ItemDrop.ItemData item,SpawnOptions options)
        {
            if(!Fits(slot,item.m_shared.m_itemType))
                throw new ArgumentException(SparringText.T("'{0}' does not fit this equipment slot.", id));
            // A Quality of 3 fails for an item whose max quality is 2.
            if(options.Quality>item.m_shared.m_maxQuality)
                throw new ArgumentException(SparringText.T("'{0}' supports quality 1–{1}. Lower item quality.", id,item.m_shared.m_maxQuality));
            if(slot==8&&options.AmmoCount>item.m_shared.m_maxStackSize)
                throw new ArgumentException(SparringText.T("Ammo '{0}' allows at most {1} per stack.", id,item.m_shared.m_maxStackSize));
        }
    }
}
