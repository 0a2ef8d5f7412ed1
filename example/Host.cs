using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ZendeTra;

/// <summary>
/// The host's part, as the game and BepInEx's chainloader do it: the paths, the hard dependency in the plug-in list,
/// the world that startup reads, then the plug-in on a GameObject (so Awake runs) and the first frames.
/// </summary>
public static class Host
{
    public static ZendeTraPlugin Plugin { get; private set; }

    public static Player Player { get; private set; }

    public static ZendeTraPlugin Start(string configDirectory)
    {
        Directory.CreateDirectory(configDirectory);
        Paths.ConfigPath = configDirectory;
        Chainloader.PluginInfos["_shudnal.ConditionalConfigSync"] = new PluginInfo
        {
            Metadata = new BepInPlugin("_shudnal.ConditionalConfigSync", "ConditionalConfigSync", "1.0.9")
        };

        new GameObject("ZNet").AddComponent<ZNet>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ItemDrop sword = AddWeapon(db, "SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword");
        AddWeapon(db, "AtgeirBronze", "$item_atgeir_bronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, "atgeir");
        AddWeapon(db, "SwordGold", "$item_sword_gold", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword");

        Player = new GameObject("Player").AddComponent<Player>();
        Player.SetLocalPlayer();
        Player.m_inventory.AddItem(sword.m_itemData.Clone());
        Player.EquipItem(Player.m_inventory.GetAllItems()[0]);
        new GameObject("Console").AddComponent<global::Console>();

        Plugin = new GameObject("ZendeTra").AddComponent<ZendeTraPlugin>();
        Step(5);
        return Plugin;
    }

    public static void Step(int frames)
    {
        for (int i = 0; i < frames; i++) FrameLoop.Step(0.02f);
    }

    /// <summary>Runs one line through the game's console; returns what the console printed for it.</summary>
    public static string[] Run(string line)
    {
        var buffer = global::Console.instance.m_chatBuffer;
        int before = buffer.Count;
        global::Console.instance.TryRunCommand(line);
        Step(1);
        return buffer.GetRange(before, buffer.Count - before).ToArray();
    }

    private static ItemDrop AddWeapon(ObjectDB db, string prefab, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string animation)
    {
        GameObject item = new GameObject(prefab);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_skillType = skill;
        drop.m_itemData.m_shared.m_attack.m_attackAnimation = animation;
        drop.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
        db.m_items.Add(item);
        return drop;
    }
}
