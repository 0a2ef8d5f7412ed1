using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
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
        // Prefabs are kept under an inactive object, so they do not wake until they are instantiated.
        GameObject prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        GameObject main = new GameObject("_GameMain");
        main.SetActive(false);
        ZNetScene scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(Body<Player>("Player", prefabs).gameObject);
        scene.m_prefabs.Add(Body<Humanoid>("FallenWarrior", prefabs).gameObject);
        scene.m_prefabs.Add(Body<Character>("TrainingDummy", prefabs).gameObject);
        main.AddComponent<Game>();
        main.SetActive(true);
        Humanoid fallenWarrior = scene.GetPrefab("FallenWarrior").GetComponent<Humanoid>();
        fallenWarrior.m_name = "$enemy_fallenwarrior";
        fallenWarrior.m_faction = Character.Faction.Undead;
        fallenWarrior.m_health = fallenWarrior.m_maxHealth = 400f;
        fallenWarrior.gameObject.AddComponent<MonsterAI>();
        Character dummy = scene.GetPrefab("TrainingDummy").GetComponent<Character>();
        dummy.m_name = "$piece_trainingdummy";
        dummy.m_faction = Character.Faction.Undead;
        dummy.m_health = dummy.m_maxHealth = 1000f;

        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        ItemDrop sword = AddWeapon(db, "SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword", 3);
        sword.m_itemData.m_shared.m_damages.m_slash = 35f;
        AddWeapon(db, "AtgeirBronze", "$item_atgeir_bronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, "atgeir", 3)
            .m_itemData.m_shared.m_damages.m_pierce = 40f;
        AddWeapon(db, "SwordGold", "$item_sword_gold", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword", 3)
            .m_itemData.m_shared.m_damages.m_slash = 30f;
        // The status effects that weapons and the debug meter apply by name; a root holds the character still.
        db.m_StatusEffects.Add(new StatusEffect { name = "Lightning", m_name = "$se_lightning", m_ttl = 5f });
        db.m_StatusEffects.Add(new SE_Stats { name = "ImmobilizedAshlands", m_name = "$se_immobilized", m_ttl = 5f, m_speedModifier = -1f });
        db.m_StatusEffects.Add(new SE_Stats { name = "Tared", m_name = "$se_tared", m_ttl = 5f });

        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

        Player = Body<Player>("Player", null);
        Player.SetLocalPlayer();
        // The player's id, as the game takes it from the player's profile.
        Player.m_playerID = 1L;
        Player.m_inventory.AddItem(sword.m_itemData.Clone());
        Player.EquipItem(Player.m_inventory.GetAllItems()[0]);
        GameObject camera = new GameObject("GameCamera");
        camera.transform.position = Player.transform.position + new Vector3(0f, 2f, -4f);
        Child(camera, "Main Camera", false).AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        Menu menu = Child(gui, "Menu", true).AddComponent<Menu>();
        menu.m_root = Child(menu.gameObject, "Root", true).transform;
        menu.m_root.gameObject.SetActive(false);
        menu.m_menuDialog = Child(menu.m_root.gameObject, "MenuDialog", true).transform;
        menu.m_settingsPrefab = Child(prefabs, "Settings", true);
        menu.m_settingsPrefab.AddComponent<Settings>();
        Hud hud = Child(gui, "Hud", true).AddComponent<Hud>();
        hud.m_rootObject = Child(hud.gameObject, "hudroot", true);
        hud.m_crosshair = Child(hud.m_rootObject, "crosshair", true).AddComponent<Image>();
        hud.m_crosshairBow = Child(hud.m_rootObject, "crosshair_bow", true).AddComponent<Image>();
        hud.m_stealthBar = Child(hud.m_rootObject, "Stealthbar", true).AddComponent<GuiBar>();
        hud.m_stealthBar.m_bar = (RectTransform)Child(hud.m_stealthBar.gameObject, "bar", true).transform;
        EnemyHud enemyHud = Child(gui, "EnemyHud", true).AddComponent<EnemyHud>();
        enemyHud.m_hudRoot = Child(enemyHud.gameObject, "HudRoot", true);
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

    /// <summary>A character as the game's prefabs have it: its network view, body, animation and equipment parts.
    /// Under a parent (an inactive prefab), or alone, when it wakes once it is whole.</summary>
    private static T Body<T>(string name, GameObject parent) where T : Character
    {
        GameObject go = new GameObject(name);
        if (parent != null)
        {
            go.transform.SetParent(parent.transform, false);
        }
        else
        {
            go.SetActive(false);
        }
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<ZSyncAnimation>();
        go.AddComponent<VisEquipment>().m_rightHand = Child(go, "RightHand", false).transform;
        T character = go.AddComponent<T>();
        GameObject visual = Child(go, "Visual", false);
        // Its controller has the game's "stagger" trigger.
        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController();
        animator.parameters = new[] { new AnimatorControllerParameter { name = "stagger", type = AnimatorControllerParameterType.Trigger } };
        visual.AddComponent<CharacterAnimEvent>();
        go.SetActive(true);
        return character;
    }

    private static GameObject Child(GameObject parent, string name, bool ui)
    {
        GameObject child = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private static ItemDrop AddWeapon(ObjectDB db, string prefab, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string animation, int chainLevels)
    {
        GameObject item = new GameObject(prefab);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_skillType = skill;
        drop.m_itemData.m_shared.m_attack.m_attackAnimation = animation;
        drop.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
        drop.m_itemData.m_shared.m_attack.m_attackChainLevels = chainLevels;
        db.m_items.Add(item);
        return drop;
    }
}
