using System;
using System.Collections.Generic;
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

    /// <summary>The local player: the start's, or the one the game spawned after it died.</summary>
    public static Player Player => global::Player.m_localPlayer;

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
        // The game's input, which the game's frame updates.
        new ZInput();
        // The game's text table, set up in English; of the game's texts, its backstab term in English and Chinese.
        Localization.instance.m_languageTexts["English"] = new Dictionary<string, string> { ["item_backstab"] = "Backstab" };
        Localization.instance.m_languageTexts["Chinese"] = new Dictionary<string, string> { ["item_backstab"] = "背刺" };
        Localization.instance.SetupLanguage("English");
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        // The staffs cast a spell that summons their creature; spells and creatures are the net scene's prefabs.
        // The Dead Raiser's skeleton is a tameable creature, commanded for its caster.
        Humanoid skeleton = Body<Humanoid>("Skeleton", prefabs);
        skeleton.m_name = "$enemy_skeleton";
        skeleton.gameObject.AddComponent<MonsterAI>();
        skeleton.gameObject.AddComponent<Tameable>();
        AddSummonStaff(db, scene, prefabs, "StaffSkeleton", "$item_staffskeleton", skeleton);
        AddSummonStaff(db, scene, prefabs, "StaffSpiritCaller", "$item_staffspiritcaller", Body<Character>("SpiritWolf", prefabs));
        // The Staff of Protection's cast puts its shield (absorbing 100 damage) on the caster.
        ItemDrop.ItemData.SharedData shieldStaff = AddStaff(db, prefabs, "StaffShield", "$item_staffshield", "staff_shield");
        shieldStaff.m_attack.m_attackType = Attack.AttackType.None;
        shieldStaff.m_attackStatusEffect = new SE_Shield { name = "Staff_shield", m_name = "$se_shield", m_ttl = 120f, m_totalAbsorbDamage = 100f };
        main.SetActive(true);
        // The player's prefab: a jump of 4 m/s up, about 0.8 m high; it looks where it faces.
        Player player = scene.GetPrefab("Player").GetComponent<Player>();
        player.m_jumpForce = 4f;
        player.m_lookDir = player.transform.forward;
        Humanoid fallenWarrior = scene.GetPrefab("FallenWarrior").GetComponent<Humanoid>();
        fallenWarrior.m_name = "$enemy_fallenwarrior";
        fallenWarrior.m_faction = Character.Faction.Undead;
        fallenWarrior.m_health = fallenWarrior.m_maxHealth = 400f;
        fallenWarrior.gameObject.AddComponent<MonsterAI>();
        Character dummy = scene.GetPrefab("TrainingDummy").GetComponent<Character>();
        dummy.m_name = "$piece_trainingdummy";
        dummy.m_faction = Character.Faction.Undead;
        dummy.m_health = dummy.m_maxHealth = 1000f;

        ItemDrop sword = AddWeapon(db, prefabs, "SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword", 3);
        sword.m_itemData.m_shared.m_damages.m_slash = 35f;
        // Its model has a glow.
        Child(sword.transform.Find("attach").gameObject, "glow", false).AddComponent<Light>();
        AddWeapon(db, prefabs, "AtgeirBronze", "$item_atgeir_bronze", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, "atgeir", 3)
            .m_itemData.m_shared.m_damages.m_pierce = 40f;
        AddWeapon(db, prefabs, "SwordGold", "$item_sword_gold", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, "swing_longsword", 3)
            .m_itemData.m_shared.m_damages.m_slash = 30f;
        // A sledge, whose slam strikes around it, and a battleaxe: two-handed, each with its stance.
        ItemDrop.ItemData.SharedData sledge = AddWeapon(db, prefabs, "SledgeIron", "$item_sledge_iron", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, "swing_sledge", 1).m_itemData.m_shared;
        sledge.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedClub;
        sledge.m_attack.m_attackType = Attack.AttackType.Area;
        sledge.m_damages.m_blunt = 50f;
        ItemDrop.ItemData.SharedData battleaxe = AddWeapon(db, prefabs, "Battleaxe", "$item_battleaxe", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Axes, "battleaxe", 3).m_itemData.m_shared;
        battleaxe.m_animationState = ItemDrop.ItemData.AnimationState.TwoHandedAxe;
        battleaxe.m_damages.m_slash = 60f;
        // A bow that wears with each shot, its arrows, a crossbow that reloads, a shield, a chest (heavy by its movement
        // penalty, as a piece the plug-in does not know by name is classed) and a helmet.
        ItemDrop.ItemData.SharedData bow = AddWeapon(db, prefabs, "Bow", "$item_bow", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Bows, "bow_fire", 1).m_itemData.m_shared;
        bow.m_ammoType = "$ammo_arrows";
        bow.m_useDurability = true;
        bow.m_useDurabilityDrain = 1f;
        bow.m_attack.m_attackType = Attack.AttackType.Projectile;
        bow.m_attack.m_bowDraw = true;
        bow.m_attack.m_drawDurationMin = 1f;
        ItemDrop.ItemData.SharedData arrows = AddItem(db, prefabs, "ArrowWood", "$item_arrowwood", ItemDrop.ItemData.ItemType.Ammo).m_itemData.m_shared;
        arrows.m_ammoType = "$ammo_arrows";
        // The arrows' projectile, which the bow fires.
        arrows.m_attack.m_attackProjectile = Child(prefabs, "bow_projectile", false);
        arrows.m_attack.m_attackProjectile.AddComponent<Projectile>();
        Attack crossbow = AddWeapon(db, prefabs, "CrossbowArbalest", "$item_crossbow_arbalest", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, "crossbow_fire", 1)
            .m_itemData.m_shared.m_attack;
        crossbow.m_attackType = Attack.AttackType.Projectile;
        crossbow.m_requiresReload = true;
        crossbow.m_reloadTime = 2f;
        AddItem(db, prefabs, "ShieldWood", "$item_shield_wood", ItemDrop.ItemData.ItemType.Shield).m_itemData.m_shared.m_blockPower = 10f;
        ItemDrop.ItemData.SharedData chest = AddItem(db, prefabs, "ArmorChainChest", "$item_chest_chain", ItemDrop.ItemData.ItemType.Chest).m_itemData.m_shared;
        chest.m_armor = 20f;
        chest.m_movementModifier = -0.05f;
        chest.m_useDurability = true;
        AddItem(db, prefabs, "HelmetIron", "$item_helmet_iron", ItemDrop.ItemData.ItemType.Helmet);
        // The status effects that weapons, the debug meter and debug mode apply by name; a root holds the character still.
        db.m_StatusEffects.Add(new StatusEffect { name = "Lightning", m_name = "$se_lightning", m_ttl = 5f });
        db.m_StatusEffects.Add(new SE_Stats { name = "ImmobilizedAshlands", m_name = "$se_immobilized", m_ttl = 5f, m_speedModifier = -1f });
        db.m_StatusEffects.Add(new SE_Stats { name = "Tared", m_name = "$se_tared", m_ttl = 5f });
        // Rested, which the game puts on a player who rests: faster stamina regeneration for a while.
        db.m_StatusEffects.Add(new SE_Stats { name = "Rested", m_name = "$se_rested", m_ttl = 30f, m_staminaRegenMultiplier = 1.5f });

        GameObject ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);

        // The player's profile: its id, and an iron sword that it holds.
        Game.instance.m_playerProfile.m_playerID = 1L;
        ItemDrop.ItemData held = sword.m_itemData.Clone();
        held.m_equipped = true;
        Game.instance.m_playerProfile.m_items.Add(held);
        // The local player, spawned as the game spawns it (and respawns it after death) at the world's start.
        Game.instance.SpawnPlayer(Vector3.zero);
        GameObject camera = new GameObject("GameCamera");
        camera.transform.position = Player.transform.position + new Vector3(0f, 2f, -4f);
        Child(camera, "Main Camera", false).AddComponent<Camera>();
        camera.AddComponent<GameCamera>();

        // The GUI canvas covers the screen; the Hud and its root cover the canvas.
        GameObject gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        ((RectTransform)gui.transform).sizeDelta = new Vector2(1920f, 1080f);
        Menu menu = Child(gui, "Menu", true).AddComponent<Menu>();
        menu.m_root = Child(menu.gameObject, "Root", true).transform;
        menu.m_root.gameObject.SetActive(false);
        menu.m_menuDialog = Child(menu.m_root.gameObject, "MenuDialog", true).transform;
        menu.m_settingsPrefab = Child(prefabs, "Settings", true);
        menu.m_settingsPrefab.AddComponent<Settings>();
        // The inventory window, shut.
        Child(gui, "InventoryGui", true).AddComponent<InventoryGui>();
        Hud hud = Place(gui, "Hud", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject.AddComponent<Hud>();
        hud.m_rootObject = Place(hud.gameObject, "hudroot", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero).gameObject;
        // The crosshairs and the sneak bar at the centre, the stamina bar below them, the health bar at the bottom left.
        Vector2 centre = new Vector2(0.5f, 0.5f);
        hud.m_crosshair = Place(hud.m_rootObject, "crosshair", centre, centre, Vector2.zero, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
        hud.m_crosshairBow = Place(hud.m_rootObject, "crosshair_bow", centre, centre, Vector2.zero, new Vector2(32f, 32f)).gameObject.AddComponent<Image>();
        hud.m_stealthBar = Bar(hud.m_rootObject, "Stealthbar", centre, centre, new Vector2(0f, -30f), new Vector2(60f, 6f));
        hud.m_staminaBar2Root = Place(hud.m_rootObject, "staminapanel", centre, centre, new Vector2(0f, -300f), new Vector2(300f, 16f));
        hud.m_staminaBar2Slow = Bar(hud.m_staminaBar2Root.gameObject, "bar_slow", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        hud.m_staminaBar2Fast = Bar(hud.m_staminaBar2Root.gameObject, "bar_fast", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        GameObject health = Place(hud.m_rootObject, "healthpanel", Vector2.zero, Vector2.zero, new Vector2(180f, 60f), new Vector2(200f, 20f)).gameObject;
        hud.m_healthBarSlow = Bar(health, "health_slow", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        hud.m_healthBarFast = Bar(health, "health_fast", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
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

    /// <summary>A character as the game's prefabs have it, under the inactive prefabs: on its layer, with its network view, body,
    /// animation and equipment parts, and its stagger damage factor.</summary>
    private static T Body<T>(string name, GameObject parent) where T : Character
    {
        GameObject go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(typeof(Player).IsAssignableFrom(typeof(T)) ? "player" : "character");
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        // A standing body: its capsule's centre half its height up.
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_rightHand = Child(go, "RightHand", false).transform;
        vis.m_leftHand = Child(go, "LeftHand", false).transform;
        T character = go.AddComponent<T>();
        // A build-up of hits of a twentieth of its max health staggers it.
        character.m_staggerDamageFactor = 0.05f;
        if (character is Player player)
        {
            // The player's eye, which its look turns and its camera follows.
            player.m_eye = Child(go, "EyePos", false).transform;
            player.m_eye.localPosition = new Vector3(0f, 2f, 0f);
            // The player takes a build-up of 40% of its max health before it staggers; a perfect dodge shows its effect.
            player.m_staggerDamageFactor = 0.4f;
            player.m_perfectDodgeEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Child(parent, "fx_perfect_dodge", false) } };
        }
        GameObject visual = Child(go, "Visual", false);
        // Its controller has the game's "stagger" trigger.
        Animator animator = visual.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController();
        animator.parameters = new[] { new AnimatorControllerParameter { name = "stagger", type = AnimatorControllerParameterType.Trigger } };
        visual.AddComponent<CharacterAnimEvent>();
        return character;
    }

    private static GameObject Child(GameObject parent, string name, bool ui)
    {
        GameObject child = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>A part of the GUI under parent: its anchors in the parent's rect, its pivot that far from them, this much
    /// bigger than the anchors' span.</summary>
    private static RectTransform Place(GameObject parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        RectTransform rect = (RectTransform)Child(parent, name, true).transform;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    /// <summary>A bar of the Hud, placed as <see cref="Place"/> does: its fill grows rightward from its left edge, full
    /// at its width.</summary>
    private static GuiBar Bar(GameObject parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        RectTransform rect = Place(parent, name, anchorMin, anchorMax, position, size);
        GuiBar bar = rect.gameObject.AddComponent<GuiBar>();
        bar.m_width = rect.rect.width;
        bar.m_bar = Place(rect.gameObject, "bar", Vector2.zero, new Vector2(0f, 1f), Vector2.zero, new Vector2(bar.m_width, 0f));
        bar.m_bar.pivot = new Vector2(0f, 0.5f);
        return bar;
    }

    /// <summary>An item of the ObjectDB, its prefab (the one a drop of it is an instance of) under the inactive prefabs, with its
    /// network view.</summary>
    private static ItemDrop AddItem(ObjectDB db, GameObject prefabs, string prefab, string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject item = Child(prefabs, prefab, false);
        item.AddComponent<ZNetView>();
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = item;
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = type;
        // The item's model, which a character shows in its hand.
        Child(item, "attach", false);
        db.m_items.Add(item);
        return drop;
    }

    private static ItemDrop AddWeapon(ObjectDB db, GameObject prefabs, string prefab, string name, ItemDrop.ItemData.ItemType type, Skills.SkillType skill, string animation, int chainLevels)
    {
        ItemDrop drop = AddItem(db, prefabs, prefab, name, type);
        drop.m_itemData.m_shared.m_skillType = skill;
        drop.m_itemData.m_shared.m_attack.m_attackAnimation = animation;
        drop.m_itemData.m_shared.m_attack.m_attackType = Attack.AttackType.Horizontal;
        drop.m_itemData.m_shared.m_attack.m_attackChainLevels = chainLevels;
        drop.m_itemData.m_shared.m_blockable = drop.m_itemData.m_shared.m_dodgeable = true;
        return drop;
    }

    private static ItemDrop.ItemData.SharedData AddStaff(ObjectDB db, GameObject prefabs, string prefab, string name, string animation)
    {
        ItemDrop.ItemData.SharedData staff = AddWeapon(db, prefabs, prefab, name, ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.BloodMagic, animation, 1).m_itemData.m_shared;
        // A cast costs eitr, not stamina.
        staff.m_attack.m_attackStamina = 0f;
        staff.m_attack.m_attackEitr = 10f;
        return staff;
    }

    private static void AddSummonStaff(ObjectDB db, ZNetScene scene, GameObject prefabs, string prefab, string name, Character summon)
    {
        GameObject spell = Child(prefabs, prefab + "_spawn", false);
        spell.AddComponent<SpawnAbility>().m_spawnPrefab = new[] { summon.gameObject };
        scene.m_prefabs.Add(spell);
        scene.m_prefabs.Add(summon.gameObject);
        Attack attack = AddStaff(db, prefabs, prefab, name, "staff_summon").m_attack;
        attack.m_attackType = Attack.AttackType.Projectile;
        attack.m_attackProjectile = spell;
    }
}
