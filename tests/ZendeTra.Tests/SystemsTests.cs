/*
 * Drives the plug-in's gameplay hooks through the one shared started game: a test changes settings
 * for a while, steps frames with Host.Step and checks game fields, console answers or the captured
 * log. With, built on Entry and Plain, sets settings by their plain key and writes the old values
 * back in its finally block, so a failing assertion inside it still leaves the configuration as it
 * was. Helpers such as Food, ToMidFoodSecond, StaminaRegainedAfterTheDelay, Cast, CheckSummons,
 * InLockOnScene and Press build the scenes, and most tests put back what they change on the shared
 * Host.Player in finally blocks because the next test reuses it. The timings rest on 50 frames to
 * a game second: 50 steps cross one food second, and 10 steps regain 1.8 stamina at 9 a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ZendeTra.Tests
{
    /// <summary>The plug-in's systems (resources, status effects, equipment, movement, durability, magic, ranged, lock-on, HUD,
    /// enemies, PvP, fairness, sparring, debug, logging, controller) through the hooks the plug-in installed.</summary>
    public class SystemsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one;
        /// PluginHost.Start returns the existing plug-in once Host.Plugin is set, so the game
        /// itself starts only on the first call.
        /// </summary>
        public SystemsTests()
        {
            PluginHost.Start();
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased without culture, so "Permanent food buffs" as
        /// the .cfg file writes it and "PermanentFoodBuffs" as the code names it both become
        /// "permanentfoodbuffs" and compare equal.
        /// </summary>
        private static string Plain(string text)
        {
            return new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        }

        /// <summary>The plug-in's setting whose key is this one as the code names it ("PermanentFoodBuffs" for the
        /// file's "Permanent food buffs"), in the one section whose name contains sectionPart.</summary>
        private static ConfigEntryBase Entry(string key, string sectionPart = null)
        {
            // Scans every setting of the plug-in, matching the normalized key and, when
            // sectionPart is given, requiring that text anywhere in the section name; a null
            // sectionPart accepts any section.
            List<ConfigEntryBase> found = Host.Plugin.Config
                .Where(pair => Plain(pair.Key.Key) == Plain(key) && (sectionPart == null || pair.Key.Section.Contains(sectionPart)))
                .Select(pair => pair.Value).ToList();
            // Zero or several matches fail the calling test with the count, so a key used in more
            // than one section has to reach With as "Key@Section".
            Assert.True(found.Count == 1, "expected one setting '" + key + "', found " + found.Count);
            return found[0];
        }

        /// <summary>Runs body with the settings set (key, value, key, value, ...; "Key@Section" picks the section), then
        /// puts them back.</summary>
        private static void With(object[] settings, Action body)
        {
            // Each setting touched, paired with the value it had before this call, in the order
            // they were set.
            var saved = new List<(ConfigEntryBase, object)>();
            try
            {
                // settings is read as flat pairs, the name at i and its value at i + 1, so its
                // length has to be even.
                for (int i = 0; i < settings.Length; i += 2)
                {
                    // "ProjectileSpeedMultiplier@Bows - Ranged" splits into the key and a section
                    // part; a name without "@" gives one piece and so no section filter.
                    string[] name = ((string)settings[i]).Split('@');
                    ConfigEntryBase entry = Entry(name[0], name.Length > 1 ? name[1] : null);
                    // The old value is saved before the new one is written, so if a later name is
                    // not found the finally block still restores the ones already changed.
                    saved.Add((entry, entry.BoxedValue));
                    object value = settings[i + 1];
                    // A string given for an enum setting is parsed by name, as "Constant" for the
                    // stamina curve or "StatusMeter" for the effect rule; any other value goes in
                    // as given, so it is written in the setting's own type, such as 2f for a float
                    // setting and 2 for an int one.
                    entry.BoxedValue = value is string text && entry.SettingType.IsEnum ? Enum.Parse(entry.SettingType, text) : value;
                }
                // body runs once every setting is in place, and an exception from it still passes
                // through the finally block below.
                body();
            }
            finally
            {
                // Restores in reverse order, so if one list names the same setting twice, the
                // value saved first, the one from before this call, is written last and stays.
                for (int i = saved.Count - 1; i >= 0; i--)
                {
                    saved[i].Item1.BoxedValue = saved[i].Item2;
                }
            }
        }

        /// <summary>
        /// Builds a consumable from nothing rather than from a prefab, with the health figure used
        /// for stamina as well and a 600 s burn time, so one food second takes its time to 599;
        /// m_foodEitr stays as a new item has it unless the caller sets it.
        /// </summary>
        private static ItemDrop.ItemData Food(string name, float health, float regen)
        {
            var item = new ItemDrop.ItemData();
            item.m_shared.m_name = name;
            item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            item.m_shared.m_food = health;
            item.m_shared.m_foodStamina = health;
            item.m_shared.m_foodBurnTime = 600f;
            item.m_shared.m_foodRegen = regen;
            return item;
        }

        /// <summary>Steps past the next whole second of the game's food (when the food's time runs down) to the middle
        /// of the one after, so that each 50 frames from here hold one food second.</summary>
        private static void ToMidFoodSecond(Player.Food food)
        {
            // The food's time changes only when the game's once-a-second food update runs, so
            // stepping until it differs lands just after such an update.
            float time = food.m_time;
            while (food.m_time == time)
            {
                Host.Step(1);
            }
            // Half a second on, a later run of 50 steps ends halfway through the next food second
            // rather than on its edge, where rounding could count zero or two updates.
            Host.Step(25);
        }

        [Fact]
        public void EatenFoodRaisesMaxStaminaRunsDownByTheSecondAndHealsUnlessMadePermanent()
        {
            Player player = Host.Player;
            float health = player.m_health;
            // The meal just eaten is taken below as the last entry of m_foods.
            player.EatFood(Food("$test_food", 20f, 2f));
            Player.Food food = player.m_foods.Last();
            try
            {
                // Max stamina is the base plus the food's 20, the stamina figure Food copied from
                // health; the third argument compares to three decimal places.
                Assert.Equal(player.m_baseStamina + 20f, player.m_maxStamina, 3);
                ToMidFoodSecond(food);
                // Health is dropped well under the max so the healing of the next seconds shows in
                // full.
                player.m_health = 10f;
                // While the food's timer is held and its healing tripled, one food second heals 2
                // × 3 = 6.
                With(new object[] { "PermanentFoodBuffs", true, "FoodHealingRateMultiplier", 3f }, () =>
                {
                    Host.Step(50);
                    // The timer had already gone from 600 to 599 in ToMidFoodSecond; with
                    // permanent food buffs on it stays there through this second.
                    Assert.Equal(599f, food.m_time);
                    // 10 + 6 = 16.
                    Assert.Equal(16f, player.m_health, 3);
                });
                // With both settings restored, 100 frames cross two food seconds: the time runs
                // 599 to 597 and health gains 2 + 2 at the food's plain regen, 16 to 20.
                Host.Step(100);
                Assert.Equal(597f, food.m_time);
                Assert.Equal(20f, player.m_health, 3);
            }
            finally
            {
                // The food list and health belong to the shared player, so the meal comes off and
                // health goes back even after a failed assertion.
                player.m_foods.Remove(food);
                player.m_health = health;
            }
        }

        /// <summary>Spends all the local player's stamina (none comes back within the 1 s regen delay) and returns what it
        /// regains over the 10 frames after the delay on the constant curve at this recovery rate.</summary>
        private static float StaminaRegainedAfterTheDelay(float rate)
        {
            Player player = Host.Player;
            // Set inside the lambda and read after With has restored the settings.
            float regained = 0f;
            // A constant curve makes the regain per frame independent of how long regen has run,
            // and a 1 s delay gives a known wait before it starts.
            With(new object[] { "StaminaRegenCurve", "Constant", "StaminaRecoveryRate", rate, "StaminaRegenerationDelaySeconds", 1f }, () =>
            {
                // Spending exactly the current stamina takes it to zero, which starts the
                // regeneration delay.
                player.UseStamina(player.m_stamina);
                // 45 frames are 0.9 s, still inside the 1 s delay, so nothing has come back yet.
                Host.Step(45);
                Assert.Equal(0f, player.m_stamina, 3);
                // 15 more frames bring the time since spending to 1.2 s, so regen is already
                // running when the measured window opens.
                Host.Step(15);
                float before = player.m_stamina;
                // Ten frames are 0.2 s: at 9 a second that is 1.8 at rate 1 and 3.6 at rate 2.
                Host.Step(10);
                regained = player.m_stamina - before;
            });
            return regained;
        }

        [Fact]
        public void SpentStaminaComesBackAfterTheRegenDelayAtTheConfiguredRate()
        {
            Player player = Host.Player;
            float stamina = player.m_stamina;
            try
            {
                // Doubling the recovery rate has to double the regain over the same window.
                foreach (float rate in new[] { 1f, 2f })
                {
                    // The constant curve's 9 a second, times the recovery rate.
                    Assert.Equal(1.8f * rate, StaminaRegainedAfterTheDelay(rate), 3);
                }
            }
            finally
            {
                // The spent stamina is put back for later tests.
                player.m_stamina = stamina;
            }
        }

        [Fact]
        public void ADrunkMeadRaisesStaminaRegenByItsBonusAndRunsOutUnlessKeptByPermanentBuffsOrCheatFest()
        {
            Player player = Host.Player;
            var mead = new ItemDrop.ItemData();
            mead.m_shared.m_name = "$item_mead_stamina_test";
            mead.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            // A mead made in code: its status effect lasts 4 s and multiplies stamina regen by
            // 1.5.
            mead.m_shared.m_consumeStatusEffect = new SE_Stats { name = "MeadStaminaTest", m_name = "$se_mead_stamina_test", m_ttl = 4f, m_staminaRegenMultiplier = 1.5f };
            // The status effect manager is asked by the stable hash of the effect's name, not by
            // the item.
            int hash = "MeadStaminaTest".GetStableHashCode();
            // ConsumeItem takes the item from this inventory, so it has to be in it first.
            player.m_inventory.AddItem(mead);
            float stamina = player.m_stamina;
            try
            {
                Assert.True(player.ConsumeItem(player.m_inventory, mead));
                // The drink leaves the inventory and, below, adds no food entry: its effect goes
                // only to the status effect manager.
                Assert.DoesNotContain(mead, player.m_inventory.GetAllItems());
                Assert.DoesNotContain(player.m_foods, food => food.m_item == mead);
                Assert.True(player.GetSEMan().HaveStatusEffect(hash));
                // 1.8 × 1.5 = 2.7 over the measured 0.2 s; each such call takes 70 frames, 1.4 s
                // of the effect's 4 s.
                Assert.Equal(1.8f * 1.5f, StaminaRegainedAfterTheDelay(1f), 3);
                // With the bonus multiplier at 2 the same window gives 1.8 × 2 = 3.6, a regen
                // factor of 2 rather than the mead's own 1.5.
                With(new object[] { "MeadStaminaRecoveryBonusMultiplier", 2f }, () => Assert.Equal(1.8f * 2f, StaminaRegainedAfterTheDelay(1f), 3));
                // Past its 4 s, kept by each.
                With(new object[] { "PermanentMeadBuffs", true }, () => Host.Step(200));
                // 200 frames are 4 s more, about 6.8 s since drinking, yet the permanent setting
                // kept the effect.
                Assert.True(player.GetSEMan().HaveStatusEffect(hash));
                // CheatFest alone, with the permanent setting switched off, keeps it through 210
                // more frames.
                With(new object[] { "CheatFest", true, "PermanentMeadBuffs", false }, () => Host.Step(210));
                Assert.True(player.GetSEMan().HaveStatusEffect(hash));
                // 210 frames are 4.2 s, more than the whole 4 s lifetime, so the effect ends once
                // neither setting holds it, however its timer stood.
                Host.Step(210);
                Assert.False(player.GetSEMan().HaveStatusEffect(hash));
            }
            finally
            {
                // Removes the mead's effect by name hash in case an assertion stopped the test
                // while it was still active.
                player.GetSEMan().m_statusEffects.RemoveAll(effect => effect.NameHash() == hash);
                player.m_stamina = stamina;
            }
        }

        [Fact]
        public void EitrSpentOnACastComesBackAfterTheDelayFasterAtARaisedRegenRate()
        {
            Player player = Host.Player;
            // The weapon held at the start, equipped again in the finally block.
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            // A meal with eitr: a max eitr of 50.
            ItemDrop.ItemData meal = Food("$test_eitr_food", 10f, 0f);
            meal.m_shared.m_foodEitr = 50f;
            player.EatFood(meal);
            // A copy of the staff's item replaces the sword; its casts raise creatures.
            player.EquipItem(PluginHost.Item("StaffSkeleton"));
            // Characters that exist now, so the finally block destroys only what the casts raised.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            float eitr = player.m_eitr;
            try
            {
                foreach (float rate in new[] { 1f, 2f })
                {
                    With(new object[] { "PlayerBaseEitrRegenRate", rate }, () =>
                    {
                        // Eitr is topped up to the meal's 50 before each cast so both rates start
                        // alike.
                        player.m_eitr = 50f;
                        // StartAttack begins the cast and OnAttackTrigger fires it at once, as the
                        // attack's trigger frame would.
                        Assert.True(player.StartAttack(null, false));
                        player.OnAttackTrigger();
                        Host.Step(45);
                        // 0.9 s after the cast, still inside the delay, 50 less the cast's 10
                        // leaves 40.
                        Assert.Equal(40f, player.m_eitr, 3);
                        // 15 more frames put it 1.2 s past the cast, after regen has begun, before
                        // the 10-frame window is read.
                        Host.Step(15);
                        float regained = player.m_eitr;
                        Host.Step(10);
                        // The player's 5 a second, times the rate.
                        Assert.Equal(1f * rate, player.m_eitr - regained, 3);
                    });
                }
            }
            finally
            {
                // The meal's entry is found by the item EatFood wrapped in it.
                player.m_foods.RemoveAll(food => food.m_item == meal);
                player.m_eitr = eitr;
                player.EquipItem(sword);
                // Destroys every character that was not there before, the skeletons the casts
                // raised.
                Character.GetAllCharacters().Where(character => !before.Contains(character)).ToList().ForEach(character => UnityEngine.Object.Destroy(character.gameObject));
            }
        }

        [Fact]
        public void DebugMeterBuildsUpAndAppliesTheEffectWhenFull()
        {
            List<StatusEffect> effects = Host.Player.GetSEMan().m_statusEffects;
            var before = new List<StatusEffect>(effects);
            try
            {
                // The meter command needs debug mode and the StatusMeter rule, as the refusals
                // further down show.
                With(new object[] { "EffectApplicationMode", "StatusMeter", "ValreZaDebugMode", true }, () =>
                {
                    // The console's last line reports the lightning meter going from 0 to 60 of
                    // its 100.
                    string first = PluginHost.Run("gco_debug_meter lightning 60").Last();
                    Assert.Contains("0 -> 60 of 100", first);
                    // The meters' HUD object is found by name under the HUD root and has to be
                    // active once a meter holds something.
                    Transform meters = Hud.instance.m_rootObject.transform.Find("GCO Status Meters");
                    Assert.True(meters != null && meters.gameObject.activeSelf);
                    // 60 + 50 = 110 reaches the 100, so the meter fills and applies Lightning to
                    // the player.
                    string second = PluginHost.Run("gco_debug_meter lightning 50").Last();
                    Assert.StartsWith("Lightning meter filled: Lightning applied to you", second);
                });
            }
            finally
            {
                // Removes every status effect added during the test, the applied Lightning among
                // them, and keeps those there before.
                effects.RemoveAll(effect => !before.Contains(effect));
            }
        }

        [Fact]
        public void FallDamageFollowsTheConfiguredStartHeightRateAndCap()
        {
            Player player = Host.Player;
            float health = player.m_health;
            try
            {
                // Damage starts at 6 m, adds 5 a metre beyond that and stops at 80; jump-level
                // scaling is off so the figures stay fixed.
                With(new object[] { "FallDamageBaseStartHeight", 6f, "FallDamagePerMeter", 5f, "FallDamageCap", 80f, "FallDamageScalesWithJumpLevel", false }, () =>
                {
                    // The player falls from each height and lands.
                    foreach ((float height, float damage) in new[] { (20f, 70f), (30f, 80f), (5f, 0f) })
                    {
                        // Health far above any fall's damage keeps the subtraction exact: 20 m
                        // gives (20 − 6) × 5 = 70, 30 m gives 120 capped to 80, and 5 m is under
                        // the start height, so 0.
                        player.m_health = 1000f;
                        // The player is lifted straight up by the height and left to fall.
                        player.transform.position += Vector3.up * height;
                        // 150 frames, 3 s, are enough to land even from 30 m, which the ground
                        // check confirms.
                        Host.Step(150);
                        Assert.True(player.IsOnGround());
                        Assert.Equal(1000f - damage, player.m_health, 3);
                    }
                });
            }
            finally
            {
                player.m_health = health;
            }
        }

        [Fact]
        public void ArmorWornByAHitIsScaledOrKeptForUnbreakableGear()
        {
            Player player = Host.Player;
            float health = player.m_health;
            // A fresh copy of the chest item, so the durability read afterwards belongs to this
            // copy alone.
            ItemDrop.ItemData chest = PluginHost.Item("ArmorChainChest");
            player.EquipItem(chest);
            player.m_health = 1000f;
            try
            {
                // A 50 hit, 30 through the chest's armor, wears the chest by half that.
                With(new object[] { "GlobalDurabilityConsumptionMultiplier", 0.5f }, () =>
                {
                    player.Damage(new HitData { m_damage = { m_slash = 50f } });
                    Assert.Equal(85f, chest.m_durability, 3);
                    // The same hit with unbreakable gear on leaves the durability where the first
                    // hit left it.
                    With(new object[] { "GlobalUnbreakableGear", true }, () => player.Damage(new HitData { m_damage = { m_slash = 50f } }));
                    Assert.Equal(85f, chest.m_durability, 3);
                });
            }
            finally
            {
                // Takes the chest off so later tests see the player's own armor.
                player.UnequipItem(chest);
                player.m_health = health;
                // Each 50 hit adds to the stagger meter; clearing it and waiting out any stagger
                // leaves the player free to act in the next test.
                player.m_staggerDamage = 0f;
                PluginHost.WaitOutStagger(player);
            }
        }

        [Fact]
        public void CrossbowReloadTimeFollowsItsMultiplier()
        {
            ItemDrop.ItemData crossbow = PluginHost.Item("CrossbowArbalest");
            // The arbalest's 2 s load time, halved by the multiplier, is 1 s.
            With(new object[] { "CrossbowReloadTimeMultiplier", 0.5f }, () => Assert.Equal(1f, crossbow.GetWeaponLoadingTime(), 3));
            // Back at 2 s once the setting is restored, so the multiplier is applied when the time
            // is asked for, not written onto the item.
            Assert.Equal(2f, crossbow.GetWeaponLoadingTime(), 3);
        }

        [Fact]
        public void ABowShotFiresTheArrowsProjectileAtTheConfiguredSpeed()
        {
            Player player = Host.Player;
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            ItemDrop.ItemData bow = PluginHost.Item("Bow");
            ItemDrop.ItemData arrows = PluginHost.Item("ArrowWood");
            // The bow needs these arrows as ammunition to fire.
            player.m_inventory.AddItem(arrows);
            player.EquipItem(bow);
            float stamina = player.m_stamina;
            // Projectiles already in the scene, so the one fired here is all that Except leaves.
            var before = new HashSet<Projectile>(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None));
            try
            {
                // The part after "@" limits the key to the section whose name contains "Bows -
                // Ranged".
                With(new object[] { "ProjectileSpeedMultiplier@Bows - Ranged", 2f }, () =>
                {
                    Assert.True(player.StartAttack(null, false));
                    player.OnAttackTrigger();
                });
                // Single fails unless exactly one new projectile exists.
                Projectile arrow = Assert.Single(UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).Except(before));
                // The arrow moves at twice the bow attack's projectile velocity even though it is
                // read after the setting went back, so the speed is set when it is fired.
                Assert.Equal(bow.m_shared.m_attack.m_projectileVel * 2f, arrow.GetVelocity().magnitude, 3);
                UnityEngine.Object.Destroy(arrow.gameObject);
            }
            finally
            {
                // Unity carries out Destroy at the end of the frame, so one step lets the arrow go
                // before the gear is swapped back.
                Host.Step(1);
                player.m_stamina = stamina;
                player.m_inventory.RemoveItem(arrows, arrows.m_stack);
                player.EquipItem(sword);
            }
        }

        [Fact]
        public void EnemiesSpawnWithTheConfiguredSpeed()
        {
            Character enemy = null;
            try
            {
                With(new object[] { "EnemySpeedMultiplier", 2f }, () =>
                {
                    // A Character made with new and never put on a GameObject keeps its field
                    // defaults and serves as the unscaled speeds.
                    var prefab = new Character();
                    // Adding the component passes through the plug-in's spawn handling while the
                    // multiplier is 2.
                    enemy = new GameObject("Greydwarf").AddComponent<Character>();
                    Assert.Equal(prefab.m_speed * 2f, enemy.m_speed, 3);
                    Assert.Equal(prefab.m_runSpeed * 2f, enemy.m_runSpeed, 3);
                });
            }
            finally
            {
                // enemy stays null if the body failed before creating it.
                if (enemy != null) UnityEngine.Object.Destroy(enemy.gameObject);
            }
        }

        [Fact]
        public void ASpeedChangeRetunesLiveEnemiesButNotPlayersAndOneRestoresThem()
        {
            // This enemy exists before the multiplier changes, so it tests retuning rather than
            // spawning.
            Character enemy = new GameObject("Neck").AddComponent<Character>();
            float speed = enemy.m_speed;
            float playerSpeed = Host.Player.m_speed;
            try
            {
                With(new object[] { "EnemySpeedMultiplier", 3f }, () =>
                {
                    // One frame lets the new multiplier reach characters already alive.
                    Host.Step(1);
                    Assert.Equal(speed * 3f, enemy.m_speed, 3);
                    // The player's speed is left as it was.
                    Assert.Equal(playerSpeed, Host.Player.m_speed, 3);
                });
                // With the saved value back, one frame returns the enemy to its first speed rather
                // than scaling it again.
                Host.Step(1);
                Assert.Equal(speed, enemy.m_speed, 3);
            }
            finally
            {
                UnityEngine.Object.Destroy(enemy.gameObject);
            }
        }

        [Fact]
        public void SyncStatusReportsTheHostsLocalizationAndPingCap()
        {
            With(new object[] { "LocalizeDodgeAndParryCalculationPvp", true, "LocalizationPingCap", 250 }, () =>
            {
                // Two frames pass before the status is read, so the changed settings are in force.
                Host.Step(2);
                string[] status = PluginHost.Run("gco_sync_status");
                // Only the PvP localization setting is on, which the status reports as PvP in
                // force and PvE not, with the host's values listed after.
                Assert.Contains(status, line => line.StartsWith("Localize dodge and parry calculation: PvE not in force, PvP in force; host values PvE Off, PvP On"));
                Assert.Contains(status, line => line.StartsWith("Localization ping cap: 250 ms"));
            });
        }

        [Fact]
        public void AHostWithAJoinedGuestSyncsItsHitClockWithinASecond()
        {
            // A new session, hosted, that a guest joins: the hit clock starts over, and the host's net time, sent to the
            // guest each second, gives it its first sample.
            PluginHost.LogOutAndHostAgain();
            // A guest peer on a new socket, made as HostAGuest makes one.
            ZNetPeer guest = new ZNetPeer(new ZSteamSocket(), false);
            try
            {
                ZNet.instance.OnNewConnection(guest);
                // Right after the connection no time sample has arrived.
                Assert.Contains(PluginHost.Run("gco_sync_status"), line => line.EndsWith("hit clock not synced yet."));
                // 50 frames are one second, the interval at which the host sends its net time.
                Host.Step(50);
                Assert.Contains(PluginHost.Run("gco_sync_status"), line => line.EndsWith("hit clock synced."));
            }
            finally
            {
                // The guest is disconnected so later tests host alone.
                ZNet.instance.Disconnect(guest);
            }
        }

        [Fact]
        public void DebugModeLeavesTheLocalPlayerOneHealthOfALethalHit()
        {
            Player player = Host.Player;
            float health = player.m_health;
            // A hit of this much on the player at this health, as the game takes it; returns the health left.
            float HealthAfterHit(float before, float damage)
            {
                // Health is set before each hit so each result starts from a known value.
                player.m_health = before;
                var hit = new HitData();
                hit.m_damage.m_slash = damage;
                player.Damage(hit);
                return player.m_health;
            }
            try
            {
                With(new object[] { "ValreZaDebugMode", true }, () =>
                {
                    // A 3 hit on 10 is not lethal and comes off in full.
                    Assert.Equal(7f, HealthAfterHit(10f, 3f), 3);
                    // A 30 hit on 5 would kill; debug mode leaves 1 instead.
                    Assert.Equal(1f, HealthAfterHit(5f, 30f), 3);
                    Assert.False(player.IsDead());
                    Assert.Contains("GCO damage protection: True", string.Join("\n", PluginHost.Run("gco_sync_status")));
                });
                With(new object[] { "ValreZaDebugMode", false }, () =>
                {
                    // The same hit with debug mode off kills.
                    HealthAfterHit(5f, 30f);
                    Assert.True(player.IsDead());
                    Assert.Contains("GCO damage protection: False", string.Join("\n", PluginHost.Run("gco_sync_status")));
                });
            }
            finally
            {
                player.m_health = health;
                // The kill set m_dead; clearing it lets the shared player act in later tests.
                player.m_dead = false;
                player.m_staggerDamage = 0f;
                PluginHost.WaitOutStagger(player);
            }
        }

        [Fact]
        public void DebugModesRestedButtonPutsRestedOnThePlayerWhichRunsOutUnlessMadePermanent()
        {
            SEMan seman = Host.Player.GetSEMan();
            try
            {
                // One frame with the Rested button setting on lets debug mode put Rested on the
                // player.
                With(new object[] { "ValreZaDebugMode", true, "DebugModeAddRested", true }, () => Host.Step(1));
                Assert.True(seman.HaveStatusEffect(SEMan.s_statusEffectRested));
                // Past the start's 30 s of Rested, kept by the setting; then it runs out.
                With(new object[] { "PermanentRestedBuff", true }, () => Host.Step(1550));
                // 1550 frames are 31 s, past the start's 30 s, and the permanent setting kept it.
                Assert.True(seman.HaveStatusEffect(SEMan.s_statusEffectRested));
                // Another 31 s with the setting restored, and Rested has run out.
                Host.Step(1550);
                Assert.False(seman.HaveStatusEffect(SEMan.s_statusEffectRested));
            }
            finally
            {
                seman.m_statusEffects.RemoveAll(effect => effect.NameHash() == SEMan.s_statusEffectRested);
            }
        }

        [Fact]
        public void DebugModesRemoveLootButtonRemovesASwordDroppedOnTheGround()
        {
            // The sword lies 2 m ahead, dropped as the game drops an item: an instance of its drop prefab.
            GameObject sword = UnityEngine.Object.Instantiate(PluginHost.Item("SwordIron").m_dropPrefab,
                Host.Player.transform.position + Vector3.forward * 2f, Quaternion.identity);
            try
            {
                // One frame with debug mode's remove-loot setting on.
                With(new object[] { "ValreZaDebugMode", true, "DebugModeRemoveLoots", true }, () => Host.Step(1));
                // A destroyed Unity object compares equal to null, so this checks that the dropped
                // sword's object is gone.
                Assert.True(sword == null);
            }
            finally
            {
                // Clears the sword if an assertion failed while it still lay there.
                UnityEngine.Object.Destroy(sword);
            }
        }

        [Fact]
        public void DebugModesKillCreaturesButtonKillsTheCreaturesInRangeWhichLeaveTheWorld()
        {
            Vector3 origin = Host.Player.transform.position;
            // A warrior 1100 m ahead, there to show that creatures out of range are spared.
            Character far = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FallenWarrior"), origin + Vector3.forward * 1100f, Quaternion.identity).GetComponent<Character>();
            try
            {
                // Two sets of four creatures nearby, a press on each: the dead of the first are not counted again.
                foreach (int set in new[] { 0, 1 })
                {
                    var creatures = new List<Character>();
                    foreach (string prefab in new[] { "Skeleton", "FallenWarrior", "TrainingDummy", "SpiritWolf" })
                    {
                        // x offsets of −3, −1, 1 and 3 for counts 0 to 3, all 6 m ahead, so the
                        // four stand 2 m apart in a row.
                        creatures.Add(UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), origin + new Vector3(creatures.Count * 2f - 3f, 0f, 6f), Quaternion.identity).GetComponent<Character>());
                    }
                    // The wolf is tamed and is still among the four killed.
                    creatures[3].m_tamed = true;
                    // Only log lines written after this mark are searched.
                    int logged = PluginHost.Log.Length;
                    With(new object[] { "ValreZaDebugMode", true, "DebugModeKillAllCreatures", true }, () => Host.Step(1));
                    // Both presses report 4, so the second set's count does not include the first
                    // set's dead.
                    Assert.Contains(PluginHost.Log.Skip(logged), line => line.Contains("Killed 4 creatures"));
                    // Each creature's object is destroyed, which Unity's null comparison reports.
                    Assert.All(creatures, creature => Assert.True(creature == null));
                    // None of them is left in the list of characters either.
                    Assert.Empty(Character.GetAllCharacters().Intersect(creatures));
                }
                // The far warrior survives both presses and stays listed.
                Assert.False(far.IsDead());
                Assert.Contains(far, Character.GetAllCharacters());
            }
            finally
            {
                UnityEngine.Object.Destroy(far.gameObject);
            }
        }

        [Fact]
        public void StaggerBarsShowOverTheHealthBarOfACreatureNearby()
        {
            // The start's Fallen Warrior, 3 m ahead.
            Character creature = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FallenWarrior"),
                Host.Player.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Character>();
            try
            {
                // Shown first, then hidden, on the same creature.
                foreach (bool shown in new[] { true, false })
                {
                    With(new object[] { "ShowStaggerBars", shown }, () =>
                    {
                        // Two frames let the overlay be built or hidden.
                        Host.Step(2);
                        // The overlay is found by name under EnemyHud's root; a missing one counts
                        // as not shown.
                        Transform overlay = EnemyHud.instance.m_hudRoot.transform.Find("GCO Debug Overlay");
                        Assert.Equal(shown, overlay != null && overlay.gameObject.activeSelf);
                    });
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(creature.gameObject);
                // One frame lets the Destroy take effect before the next test.
                Host.Step(1);
            }
        }

        [Fact]
        public void DebugLoggingWritesAPlayerSnapshotEachSecond()
        {
            With(new object[] { "DebugLogging", true }, () =>
            {
                int before = PluginHost.Log.Length;
                // 60 frames are 1.2 s, so at least one per-second snapshot falls inside.
                Host.Step(60);
                Assert.Contains(PluginHost.Log.Skip(before), line => line.Contains("[GCO Debug] Player hp=") && line.Contains("weapon="));
            });
            // With the setting off, a further 1.2 s writes no snapshot.
            int after = PluginHost.Log.Length;
            Host.Step(60);
            Assert.DoesNotContain(PluginHost.Log.Skip(after), line => line.Contains("[GCO Debug] Player hp="));
        }

        /// <summary>
        /// The key sits in s_keysDown for exactly one frame, so the game sees one press; 50 frames,
        /// a second, then let what it started settle.
        /// </summary>
        private static void Press(KeyCode key)
        {
            // Removed in the finally block so a failed step cannot leave the key held for later
            // tests.
            ZInput.s_keysDown.Add(key);
            try
            {
                Host.Step(1);
            }
            finally
            {
                ZInput.s_keysDown.Remove(key);
            }
            Host.Step(50);
        }

        /// <summary>The start's training dummies at these offsets from the player (with these factions), seen by the
        /// start's camera 4 m behind the player and its EnemyHud; removed after body.</summary>
        private static void InLockOnScene(Vector3[] offsets, Character.Faction[] factions, Action<EnemyHud, Character[]> body)
        {
            var creatures = new Character[offsets.Length];
            try
            {
                for (int i = 0; i < offsets.Length; i++)
                {
                    // TrainingDummy copies at the given offsets from where the player stands.
                    creatures[i] = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("TrainingDummy"), Host.Player.transform.position + offsets[i], Quaternion.identity).GetComponent<Character>();
                    // The faction decides friend or foe; a Players dummy is passed over by lock-on
                    // in the priority test.
                    creatures[i].m_faction = factions[i];
                }
                // Lock-on on CapsLock with the target's health bar shown; KeyCode.CapsLock is an
                // enum value, not a string, so With writes it as given.
                With(new object[] { "EnableLockOn", true, "LockOnKey", KeyCode.CapsLock, "ShowLockOnTargetHealthBar", true }, () => body(EnemyHud.instance, creatures));
            }
            finally
            {
                // One frame with the settings back passes before the dummies are destroyed.
                Host.Step(1);
                foreach (Character creature in creatures)
                {
                    // Entries never filled, if spawning stopped partway, are skipped.
                    if (creature != null) UnityEngine.Object.Destroy(creature.gameObject);
                }
            }
        }

        [Fact]
        public void LockOnKeyTogglesTheTargetAndItsHealthBar()
        {
            // Of two creatures in view the nearer is locked; once it is killed the lock moves to the other.
            InLockOnScene(new[] { new Vector3(0f, 0f, 6f), new Vector3(0f, 0f, 9f) }, new[] { Character.Faction.Undead, Character.Faction.Undead }, (hud, creatures) => With(new object[] { "LockOnTargetDeath@Lock On", "FindNextTarget" }, () =>
            {
                // TestShow tells whether EnemyHud would show this creature's health bar; nothing
                // is locked yet.
                Assert.False(hud.TestShow(creatures[0], false));
                Press(KeyCode.CapsLock);
                // The dummy at 6 m, the nearer of the two, is the one locked.
                Assert.True(hud.TestShow(creatures[0], false));
                Assert.False(hud.TestShow(creatures[1], false));
                // A 2000 slash hit kills the locked dummy.
                creatures[0].Damage(new HitData { m_damage = { m_slash = 2000f } });
                // Five frames let the death register and the lock react.
                Host.Step(5);
                Assert.True(creatures[0].IsDead());
                // With "FindNextTarget" set for a target's death, the lock passes to the 9 m
                // dummy.
                Assert.True(hud.TestShow(creatures[1], false));
                Press(KeyCode.CapsLock);
                // A second press clears the lock, and its bar goes with it.
                Assert.False(hud.TestShow(creatures[1], false));
            }));
        }

        [Fact]
        public void LockOnTurnsThePlayerAndTheCameraTowardTheTarget()
        {
            // A creature ahead and 51 degrees to the right of the standing player, in the camera's view; once it is
            // locked, frames turn the player's body to face it, and its look, which the camera follows, to within the
            // camera's horizontal leeway of 30 degrees each side.
            Player player = Host.Player;
            Transform camera = GameCamera.instance.transform;
            InLockOnScene(new[] { new Vector3(5f, 0f, 4f) }, new[] { Character.Faction.Undead }, (hud, creatures) => With(new object[] { "TurnTowardTarget@Lock On", true }, () =>
            {
                try
                {
                    Press(KeyCode.CapsLock);
                    Assert.True(hud.TestShow(creatures[0], false));
                    // The target sits at the player's height, so this direction is horizontal.
                    Vector3 toward = (creatures[0].transform.position - player.transform.position).normalized;
                    Assert.True(Vector3.Angle(player.transform.forward, toward) < 1f);
                    // The camera's look is flattened so only its horizontal angle is measured.
                    Vector3 look = camera.forward;
                    look.y = 0f;
                    // The look ends at the 30 degree leeway from the target, checked to a degree
                    // either side.
                    Assert.InRange(Vector3.Angle(look, toward), 29f, 31f);
                }
                finally
                {
                    // The lock is released before the view is restored.
                    Press(KeyCode.CapsLock);
                    // The look back where the start has it, and a few steps forward that turn the body after it.
                    player.SetMouseLook(new Vector2(-player.GetLookYaw().eulerAngles.y, player.m_lookPitch));
                    // Half a second of walking forward, 25 frames, turns the body after the
                    // restored look.
                    player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, false);
                    Host.Step(25);
                    player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Host.Step(1);
                }
            }));
        }

        [Fact]
        public void AHeldBowDrawShowsTheArrowChargeBar()
        {
            Player player = Host.Player;
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            ItemDrop.ItemData arrows = PluginHost.Item("ArrowWood");
            player.m_inventory.AddItem(arrows);
            player.EquipItem(PluginHost.Item("Bow"));
            try
            {
                // Holding the attack input for 25 frames draws the bow.
                player.SetControls(Vector3.zero, false, true, false, false, false, false, false, false, false, false, false);
                Host.Step(25);
                GameObject bar = GameObject.Find("GCO Arrow Charge Bar");
                Assert.True(bar != null && bar.activeInHierarchy);
            }
            finally
            {
                // Releases the draw and steps a frame before the arrows and bow go back.
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                Host.Step(1);
                player.m_inventory.RemoveItem(arrows, arrows.m_stack);
                player.EquipItem(sword);
            }
        }

        [Fact]
        public void LockOnSkipsFriendsAndPicksByCrosshairOrByDistance()
        {
            // The nearest, 5 m ahead, is a friend; the foe at (3, 0, 8) is about 8.54 m away and
            // off to the right; the one at (0, 0, 10) is 10 m away dead ahead.
            var offsets = new[] { new Vector3(0f, 0f, 5f), new Vector3(3f, 0f, 8f), new Vector3(0f, 0f, 10f) };
            var factions = new[] { Character.Faction.Players, Character.Faction.Undead, Character.Faction.Undead };
            InLockOnScene(offsets, factions, (hud, creatures) =>
            {
                // CenterFirst picks the dummy on the crosshair line, index 2, though it is
                // farther; DistanceFirst picks the nearer foe, index 1; index 0 is a friend in
                // both cases.
                foreach ((string priority, int locked) in new[] { ("CenterFirst", 2), ("DistanceFirst", 1) })
                {
                    With(new object[] { "TargetPriority@Lock On", priority }, () =>
                    {
                        Press(KeyCode.CapsLock);
                        for (int i = 0; i < creatures.Length; i++)
                        {
                            // Only the locked index shows its bar.
                            Assert.Equal(i == locked, hud.TestShow(creatures[i], false));
                        }
                        // The lock is released so the next priority starts with none.
                        Press(KeyCode.CapsLock);
                    });
                }
            });
        }

        [Fact]
        public void TheCustomCrosshairStandsInForTheNativeOneAndFollowsTheHudEachFrame()
        {
            Hud hud = Hud.instance;
            try
            {
                With(new object[] { "UseVanillaCrosshair", false }, () =>
                {
                    Host.Step(1);
                    Transform custom = hud.m_rootObject.transform.Find("GCO Custom Crosshair");
                    // The native crosshair is disabled while the custom one is shown.
                    Assert.False(hud.m_crosshair.enabled);
                    Assert.True(custom.gameObject.activeSelf);
                    // Hiding the HUD as the user does; the custom crosshair follows it on the next
                    // frame.
                    Hud.s_userHidden = true;
                    Host.Step(1);
                    Assert.False(custom.gameObject.activeSelf);
                });
            }
            finally
            {
                // s_userHidden is static, so it is put back for later tests.
                Hud.s_userHidden = false;
            }
        }

        [Fact]
        public void ResourceHudChangesSizeTheHealthBarByMaxHealth()
        {
            Player player = Host.Player;
            With(new object[] { "ApplyResourceHudChanges", true }, () =>
            {
                Host.Step(1);
                float max = player.GetMaxHealth();
                // The width is ceil(max / 25 × 32) times the health fraction: a max of 25 at full
                // health gives 32, a max of 40 at full gives ceil(51.2) = 52.
                Assert.Equal(Mathf.Ceil(max / 25f * 32f) * player.GetHealth() / max, Hud.instance.m_healthBarFast.m_bar.sizeDelta.x, 3);
            });
        }

        [Fact]
        public void DisableWeaponParticlesTurnsOffAHeldWeaponsLightAndRestoresIt()
        {
            // The player's iron sword, shown in its hand, has a glowing model.
            Light light = Host.Player.m_visEquipment.m_rightItemInstance.GetComponentInChildren<Light>();
            // The sword's light is off while the setting is on.
            With(new object[] { "DisableWeaponParticles", true }, () => Assert.False(light.enabled));
            // It comes back on once the setting is restored.
            Assert.True(light.enabled);
        }

        [Fact]
        public void SparringSpawnPutsAPartnerFourMetersAheadOnTheGroundAndClearRemovesIt()
        {
            int before = PluginHost.Log.Length;
            // Spawning before sparring partners are enabled is refused with a log line.
            PluginHost.Run("gco_run_Debug SparringPartners_SpawnSparringPartner");
            Assert.Contains(PluginHost.Log.Skip(before), line => line.EndsWith("Enable sparring partners first."));
            // After the refusal the spawn setting reads false.
            Assert.Equal(false, Entry("SpawnSparringPartner").BoxedValue);
            With(new object[] { "EnableSparringPartners", true }, () =>
            {
                PluginHost.Run("gco_run_Debug SparringPartners_SpawnSparringPartner");
                // Single also checks that only one FallenWarrior exists.
                Character partner = Character.GetAllCharacters().Single(character => character.name.StartsWith("FallenWarrior"));
                Vector3 offset = partner.transform.position - Host.Player.transform.position;
                // The partner stands 4 m away horizontally.
                Assert.Equal(4f, new Vector3(offset.x, 0f, offset.z).magnitude, 3);
                // It stands 0.15 m above the player's height.
                Assert.Equal(0.15f, offset.y, 3);
                PluginHost.Run("gco_run_Debug SparringPartners_ClearSparringPartners");
                // A destroyed Unity object converts to false.
                Assert.False(partner);
            });
        }

        [Fact]
        public void AChannelLogsOnlyWhenItAndDebugLoggingAreOn()
        {
            // Debug logging alone, the channel alone, then both; only the last is expected to log.
            foreach ((bool debug, bool channel) in new[] { (true, false), (false, true), (true, true) })
            {
                With(new object[] { "EnemySpeedMultiplier", 2f, "DebugLogging", debug, "DebugEnemies", channel }, () =>
                {
                    // 60 frames pass before the log mark.
                    Host.Step(60);
                    int before = PluginHost.Log.Length;
                    // A new enemy named Boar is created and destroyed at once; the channel's line
                    // for it names Boar.
                    Character enemy = new GameObject("Boar").AddComponent<Character>();
                    UnityEngine.Object.Destroy(enemy.gameObject);
                    // Logged exactly when both settings are on.
                    Assert.Equal(debug && channel, PluginHost.Log.Skip(before).Any(line => line.Contains("[GCO Enemies] Boar: isPlayer=False")));
                });
            }
        }

        [Fact]
        public void AControllerBindFiresItsActionWhileTheButtonIsHeld()
        {
            // A gamepad built in code; its south button is what the "A" bind below answers to.
            var pad = new UnityEngine.InputSystem.Gamepad();
            var south = pad.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("buttonSouth");
            // The pad is made current and gamepad input switched on so ZInput reads it.
            UnityEngine.InputSystem.Gamepad.current = pad;
            ZInput.s_gamepadActive = true;
            try
            {
                With(new object[] { "EnableControllerOverrides", true, "BindGcoLockOn", "A" }, () =>
                {
                    // A frame lets the overrides take the bind before any press.
                    Host.Step(1);
                    Assert.False(ZInput.GetButton("GcoLockOn"));
                    south.value = 1f;
                    Host.Step(1);
                    Assert.True(ZInput.GetButton("GcoLockOn"));
                    // On the first frame held the button also reads as just pressed.
                    Assert.True(ZInput.GetButtonDown("GcoLockOn"));
                    south.value = 0f;
                    Host.Step(1);
                    Assert.False(ZInput.GetButton("GcoLockOn"));
                });
            }
            finally
            {
                // The pad and the active flag are static, so both are cleared for later tests.
                UnityEngine.InputSystem.Gamepad.current = null;
                ZInput.s_gamepadActive = false;
                Host.Step(1);
            }
        }

        /// <summary>
        /// Sends a 20 slash from the local player and returns the hit's total after Damage, so any
        /// scaling applied to this hit shows in the result.
        /// </summary>
        private static float SentDamage(Character victim)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = 20f;
            hit.SetAttacker(Host.Player);
            victim.Damage(hit);
            return hit.GetTotalDamage();
        }

        /// <summary>
        /// Measures the health the victim lost rather than what the hit data holds.
        /// </summary>
        private static float DamageTaken(Character victim)
        {
            float health = victim.m_health;
            SentDamage(victim);
            return health - victim.m_health;
        }

        [Fact]
        public void PvpDamageScalesHitsOnPlayersAndOnFallenWarriorsOnlyWhenTheyFollowPvpRules()
        {
            // A bare Player component stands as the other player.
            Player opponent = new GameObject("Opponent").AddComponent<Player>();
            // The start's Fallen Warrior, facing the player: its owner (this game) takes the hit through RPC_Damage.
            Humanoid fallen = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FallenWarrior"),
                Host.Player.transform.position + Vector3.forward, Quaternion.Euler(0f, 180f, 0f)).GetComponent<Humanoid>();
            // It has noticed the player, so no hit is a sneak attack.
            fallen.m_baseAI.SetAlerted(true);
            bool pvp = Host.Player.m_pvp;
            // Both sides have PvP on, which the PvP damage settings require.
            Host.Player.m_pvp = opponent.m_pvp = true;
            try
            {
                // Global 0.5 with the curve off, so a 20 hit becomes 10.
                With(new object[] { "EnablePvpDamageModifiers", true, "GlobalPvpDamageMultiplier", 0.5f, "UseDamageCurveInPvp", false }, () =>
                {
                    Assert.Equal(10f, SentDamage(opponent), 3);
                    // The lighter hit first: the two together stagger the warrior, which would double a hit after them.
                    With(new object[] { "FallenWarriorsFollowPvpRules", true }, () => Assert.Equal(10f, DamageTaken(fallen), 3));
                    // Without PvP rules the warrior takes the full 20.
                    With(new object[] { "FallenWarriorsFollowPvpRules", false }, () => Assert.Equal(20f, DamageTaken(fallen), 3));
                });
                // With the settings back, a player takes the full 20 again.
                Assert.Equal(20f, SentDamage(opponent), 3);
            }
            finally
            {
                Host.Player.m_pvp = pvp;
                UnityEngine.Object.Destroy(opponent.gameObject);
                UnityEngine.Object.Destroy(fallen.gameObject);
            }
        }

        /// <summary>The local player, with this much eitr, casts the start's staff casts times as the game's attack does
        /// (a cast it lacks the eitr for is refused); returns the creatures summoned and still alive, and the eitr left.</summary>
        private static List<Character> Cast(string staff, int casts, ref float eitr)
        {
            Player player = Host.Player;
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            // Characters alive now, so only the summons are returned.
            var before = new HashSet<Character>(Character.GetAllCharacters());
            player.EquipItem(PluginHost.Item(staff));
            // Stamina saved because attacks may spend it.
            float stamina = player.m_stamina;
            float had = player.m_eitr;
            // The eitr is held by a food, as the game's max eitr is the foods'; else the next food second takes it all.
            ItemDrop.ItemData meal = Food("$test_eitr_food", 0f, 0f);
            // The meal's eitr sets the max to the amount asked for.
            meal.m_shared.m_foodEitr = eitr;
            player.EatFood(meal);
            Player.Food food = player.m_foods.Last();
            player.m_eitr = eitr;
            try
            {
                for (int i = 0; i < casts; i++)
                {
                    // StartAttack refuses a cast the player cannot pay for, and only a started
                    // cast is fired.
                    if (player.StartAttack(null, false))
                    {
                        player.OnAttackTrigger();
                    }
                    // One frame between casts.
                    Host.Step(1);
                }
                // The remaining eitr goes back to the caller through ref.
                eitr = player.m_eitr;
                // New characters still alive, the summons.
                return Character.GetAllCharacters().Where(character => !before.Contains(character)).ToList();
            }
            finally
            {
                player.m_foods.Remove(food);
                player.m_stamina = stamina;
                player.m_eitr = had;
                player.EquipItem(sword);
                // The staff's spawn abilities are destroyed so none adds a summon after the caller
                // has cleaned up.
                foreach (SpawnAbility cast in UnityEngine.Object.FindObjectsByType<SpawnAbility>(FindObjectsSortMode.None))
                {
                    UnityEngine.Object.Destroy(cast.gameObject);
                }
            }
        }

        private static List<Character> Cast(string staff, int casts)
        {
            // 100 eitr, enough for the casts asked of this overload.
            float eitr = 100f;
            return Cast(staff, casts, ref eitr);
        }

        [Fact]
        public void DeadRaiserCastsSpendEitrAtTheStaffsRateAndAreRefusedWithoutIt()
        {
            List<Character> summoned = null;
            try
            {
                // The Dead Raiser's eitr rate is halved.
                With(new object[] { "EitrRateMultiplier@Dead Raiser", 0.5f }, () =>
                {
                    // Two casts of 5 (its cost of 10, halved) from 12; the third finds 2 left and is refused.
                    float eitr = 12f;
                    summoned = Cast("StaffSkeleton", 3, ref eitr);
                    // 12 − 5 − 5 = 2, the third cast refused.
                    Assert.Equal(2f, eitr, 3);
                });
            }
            finally
            {
                // summoned is null if With failed before Cast returned.
                summoned?.ForEach(character => UnityEngine.Object.Destroy(character.gameObject));
            }
        }

        [Fact]
        public void StaffOfProtectionShieldTakesHitsOffItsScaledHealthAndEndsWhenUsedUp()
        {
            Player player = Host.Player;
            SEMan seman = player.GetSEMan();
            int hash = "Staff_shield".GetStableHashCode();
            float health = player.m_health;
            // A hit of this much on the player, as the game takes it; returns the health it took.
            float HealthTaken(float damage)
            {
                // Each hit starts from 100 health.
                player.m_health = 100f;
                var hit = new HitData();
                hit.m_damage.m_slash = damage;
                player.Damage(hit);
                return 100f - player.m_health;
            }
            try
            {
                // The start's shield holds 100: a 30 hit is taken whole, a later 80 uses up the 70 left and ends it.
                Cast("StaffShield", 1);
                Assert.Equal(0f, HealthTaken(30f), 3);
                Assert.Equal(10f, HealthTaken(80f), 3);
                // One frame lets the used-up shield be removed.
                Host.Step(1);
                Assert.False(seman.HaveStatusEffect(hash));
                // The 10 that got through, 40% of the player's health, staggered it; it casts again once that is over.
                PluginHost.WaitOutStagger(player);
                With(new object[] { "ShieldHealthMultiplier@Staff of Protection", 2f }, () =>
                {
                    Cast("StaffShield", 1);
                    // The shield holds 100 × 2 = 200.
                    Assert.Equal(200f, ((SE_Shield)seman.GetStatusEffect(hash)).m_totalAbsorbDamage, 3);
                    // 110 is under 200, so it is taken whole.
                    Assert.Equal(0f, HealthTaken(110f), 3);
                });
            }
            finally
            {
                player.m_health = health;
                player.m_staggerDamage = 0f;
                // Shields are removed so later hits land in full.
                seman.m_statusEffects.RemoveAll(effect => effect is SE_Shield);
            }
        }

        /// <summary>Casts the staff that many times with the settings set, checks the summons still alive, then removes
        /// them.</summary>
        private static void CheckSummons(object[] settings, string staff, int casts, Action<List<Character>> check)
        {
            List<Character> summoned = null;
            try
            {
                // summoned is set inside the lambda so the finally block sees it even if check
                // throws.
                With(settings, () => check(summoned = Cast(staff, casts)));
            }
            finally
            {
                summoned?.ForEach(character => UnityEngine.Object.Destroy(character.gameObject));
            }
        }

        [Fact]
        public void DeadRaiserCastsSummonSkeletonsOfTheConfiguredSizeUpToThePerOwnerCap()
        {
            CheckSummons(new object[] { "SkeletonSizeMultiplier@Dead Raiser", 2f, "BaseSummonCap@Dead Raiser", 2 }, "StaffSkeleton", 3, summoned =>
            {
                // Three casts with a cap of 2 leave two skeletons, each at twice scale.
                Assert.Equal(2, summoned.Count);
                Assert.All(summoned, skeleton => Assert.Equal(Vector3.one * 2f, skeleton.transform.localScale));
            });
        }

        [Fact]
        public void ACapOfMinusOneLeavesTheSpellsOwnCapOfOneSkeleton()
        {
            // A cap of −1 leaves the spell's own limit: the second cast adds no second skeleton.
            CheckSummons(new object[] { "BaseSummonCap@Dead Raiser", -1 }, "StaffSkeleton", 2, summoned => Assert.Single(summoned));
        }

        [Fact]
        public void SpiritCallerSummonsBeyondThePerOwnerCapAreRemoved()
        {
            // Three casts with a cap of 2 leave two spirits.
            CheckSummons(new object[] { "BaseSummonCap@Spirit Caller", 2 }, "StaffSpiritCaller", 3, summoned => Assert.Equal(2, summoned.Count));
        }

        [Fact]
        public void ADeadRaiserSkeletonTargetsAnotherPvpPlayerOnlyAsItsSettingAllows()
        {
            // The local player, with PvP on, raises a skeleton; another PvP player stands 3 m ahead.
            Player other = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"),
                Host.Player.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Player>();
            bool pvp = Host.Player.m_pvp;
            Host.Player.m_pvp = other.m_pvp = true;
            // One skeleton raised while both players have PvP on.
            List<Character> summoned = Cast("StaffSkeleton", 1);
            try
            {
                MonsterAI skeleton = Assert.Single(summoned).GetComponent<MonsterAI>();
                foreach (bool allowed in new[] { true, false })
                {
                    With(new object[] { "AttackPlayersInPvp@Dead Raiser", allowed }, () =>
                    {
                        // One frame lets the skeleton choose its target.
                        Host.Step(1);
                        // It targets the other player exactly when the setting allows.
                        Assert.Equal(allowed, skeleton.GetTargetCreature() == other);
                    });
                }
            }
            finally
            {
                Host.Player.m_pvp = pvp;
                summoned.ForEach(character => UnityEngine.Object.Destroy(character.gameObject));
                UnityEngine.Object.Destroy(other.gameObject);
            }
        }

        [Fact]
        public void SameFoodTwiceOnlyWhenUniqueFoodIsOffAndNeverPastThreeSlots()
        {
            Player player = Host.Player;
            // A separate inventory leaves the player's own gear untouched.
            var inventory = new Inventory();
            try
            {
                ItemDrop.ItemData meat = Food("$item_cookedmeat", 30f, 2f);
                inventory.AddItem(meat);
                With(new object[] { "MustEatUniqueFood", true }, () =>
                {
                    Assert.True(player.ConsumeItem(inventory, meat));
                    // With unique food on, the same food twice is refused.
                    Assert.False(player.ConsumeItem(inventory, meat));
                });
                With(new object[] { "MustEatUniqueFood", false }, () =>
                {
                    // With it off, two more are accepted, giving three entries.
                    Assert.True(player.ConsumeItem(inventory, meat));
                    Assert.True(player.ConsumeItem(inventory, meat));
                    Assert.Equal(3, player.m_foods.Count);
                    // A fourth is refused at three slots and the count stays 3.
                    Assert.False(player.ConsumeItem(inventory, meat));
                    Assert.Equal(3, player.m_foods.Count);
                });
            }
            finally
            {
                // Clears every food entry this test added.
                player.m_foods.Clear();
            }
        }

        [Fact]
        public void DebugMeterRefusesWithoutDebugModeOutsideMeterModeAndOnBadInput()
        {
            // Both debug mode and CheatFest off: refused.
            With(new object[] { "ValreZaDebugMode", false, "CheatFest", false }, () =>
                Assert.StartsWith("gco_debug_meter needs Debug mode", PluginHost.Run("gco_debug_meter root 10").Last()));
            // The Random chance rule has no meter: refused.
            With(new object[] { "ValreZaDebugMode", true, "EffectApplicationMode", "RandomChance" }, () =>
                Assert.StartsWith("Status effect rule is Random chance", PluginHost.Run("gco_debug_meter root 10").Last()));
            With(new object[] { "ValreZaDebugMode", true, "EffectApplicationMode", "StatusMeter" }, () =>
            {
                // A negative amount is answered with the usage line.
                Assert.StartsWith("Usage: gco_debug_meter", PluginHost.Run("gco_debug_meter root -5").Last());
                Assert.StartsWith("Usage: gco_debug_meter", PluginHost.Run("gco_debug_meter fire 10").Last());
                // An unknown effect name is named in the refusal.
                Assert.Equal("gco_debug_meter: Valheim has no status effect named 'NoSuchEffect'.", PluginHost.Run("gco_debug_meter other 10 NoSuchEffect").Last());
            });
        }

        [Fact]
        public void EquippingTakesItsTimeAtTheEquipSpeedAndARunKeepsOrCancelsItByKind()
        {
            Player player = Host.Player;
            ItemDrop.ItemData sword = player.GetCurrentWeapon();
            try
            {
                // A sword's equip time of a second; at double main-hand equip speed, half of it.
                foreach (float speed in new[] { 1f, 2f })
                {
                    // A fresh gold sword each pass, so each speed equips from the start.
                    ItemDrop.ItemData gold = PluginHost.Item("SwordGold");
                    With(new object[] { "MainHandEquipSpeedMultiplier", speed }, () =>
                    {
                        // UseItem queues the equip rather than finishing it at once.
                        player.UseItem(player.m_inventory, gold, false);
                        // At speed 1, 45 frames (0.9 s) fall short of 1 s; at speed 2, 22 frames
                        // (0.44 s) fall short of 0.5 s.
                        Host.Step((int)(45f / speed));
                        Assert.NotSame(gold, player.GetCurrentWeapon());
                        // Then 55 frames (1.1 s) at speed 1, or 27 frames (0.54 s) at speed 2, and
                        // the equip is done.
                        Host.Step((int)(10f / speed));
                        Assert.Same(gold, player.GetCurrentWeapon());
                    });
                }
                // Using the iron sword again, which the gold one replaced, equips it, and the gold one comes off.
                ItemDrop.ItemData replaced = player.GetCurrentWeapon();
                player.UseItem(player.m_inventory, sword, false);
                Host.Step(55);
                Assert.Same(sword, player.GetCurrentWeapon());
                // The gold sword came off when the iron one went back on.
                Assert.False(replaced.m_equipped);
                // Each kind follows its own running setting: a run started while its equip waits keeps or cancels it.
                foreach (bool weapons in new[] { true, false })
                {
                    // The two settings are opposite, so in each pass one kind keeps its equip and
                    // the other cancels it.
                    With(new object[] { "EquipUnequipWeaponWhileRunning", weapons, "EquipUnequipArmorWhileRunning", !weapons }, () =>
                    {
                        foreach ((string prefab, bool kept) in new[] { ("HelmetIron", !weapons), ("SwordIron", weapons) })
                        {
                            player.UseItem(player.m_inventory, PluginHost.Item(prefab), false);
                            // One frame of running with forward movement.
                            player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                            Host.Step(1);
                            // The queued equip is still there (1) when kept, gone (0) when
                            // cancelled.
                            Assert.Equal(kept ? 1 : 0, player.m_actionQueue.Count);
                            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                            // Stops and lets any kept equip finish before the next item.
                            Host.Step(55);
                        }
                    });
                }
            }
            finally
            {
                player.UnequipItem(player.m_helmetItem);
                player.EquipItem(sword);
            }
        }

        [Fact]
        public void CheatFestStopsGearWearFoodTimersAndArrowUse()
        {
            Player player = Host.Player;
            // The inventory's first item is taken as the sword to give back at the end.
            ItemDrop.ItemData sword = player.m_inventory.GetAllItems()[0];
            ItemDrop.ItemData bow = PluginHost.Item("Bow");
            ItemDrop.ItemData arrows = PluginHost.Item("ArrowWood");
            arrows.m_stack = 10;
            player.EatFood(Food("$test_food", 20f, 0f));
            Player.Food food = player.m_foods.Last();
            player.m_inventory.AddItem(arrows);
            player.EquipItem(bow);
            float stamina = player.m_stamina;
            try
            {
                ToMidFoodSecond(food);
                foreach (bool cheatFest in new[] { true, false })
                {
                    // Durability back to 100 each pass, so wear shows as a drop.
                    bow.m_durability = 100f;
                    float time = food.m_time;
                    // Permanent food buffs off, so only CheatFest can hold the food timer.
                    With(new object[] { "CheatFest", cheatFest, "PermanentFoodBuffs", false }, () =>
                    {
                        Assert.True(player.StartAttack(null, false));
                        player.OnAttackTrigger();
                        // One second: one shot and one food second.
                        Host.Step(50);
                    });
                    // Wear, food time and arrows stay put only under CheatFest; otherwise one
                    // second and one arrow are spent.
                    Assert.Equal(cheatFest, bow.m_durability == 100f);
                    Assert.Equal(cheatFest ? time : time - 1f, food.m_time);
                    Assert.Equal(cheatFest ? 10 : 9, arrows.m_stack);
                }
            }
            finally
            {
                player.m_stamina = stamina;
                player.m_foods.Remove(food);
                player.m_inventory.RemoveItem(arrows, arrows.m_stack);
                player.EquipItem(sword);
            }
        }

        [Fact]
        public void AComboNeedsBothButtonsAndAnInvalidBindFallsBackToPreset()
        {
            var pad = new UnityEngine.InputSystem.Gamepad();
            var lb = pad.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("leftShoulder");
            var rb = pad.TryGetChildControl<UnityEngine.InputSystem.Controls.ButtonControl>("rightShoulder");
            UnityEngine.InputSystem.Gamepad.current = pad;
            ZInput.s_gamepadActive = true;
            try
            {
                // A combo window of 0 and an LB + RB bind.
                With(new object[] { "EnableControllerOverrides", true, "ControllerComboWindow", 0f, "BindGcoLockOn", "LB + RB" }, () =>
                {
                    Host.Step(1);
                    // LB alone does not press it.
                    lb.value = 1f;
                    Host.Step(1);
                    Assert.False(ZInput.GetButton("GcoLockOn"));
                    lb.value = 0f;
                    Host.Step(1);
                    // Both together press it.
                    lb.value = rb.value = 1f;
                    Host.Step(1);
                    Assert.True(ZInput.GetButton("GcoLockOn"));
                    lb.value = rb.value = 0f;
                    Host.Step(1);
                    int logged = PluginHost.Log.Length;
                    // "A + A" is logged as invalid and the Preset bind is used, under which LB +
                    // RB no longer presses it.
                    With(new object[] { "BindGcoLockOn", "A + A" }, () =>
                    {
                        Host.Step(1);
                        Assert.Contains(PluginHost.Log.Skip(logged), line => line.Contains("Controller overrides: invalid") && line.Contains("using Preset"));
                        lb.value = rb.value = 1f;
                        Host.Step(1);
                        Assert.False(ZInput.GetButton("GcoLockOn"));
                    });
                });
            }
            finally
            {
                UnityEngine.InputSystem.Gamepad.current = null;
                ZInput.s_gamepadActive = false;
                Host.Step(1);
            }
        }

        [Fact]
        public void NegativeStaminaAllowsActionsWithinTheFloorAndSpendsDownToIt()
        {
            Player player = Host.Player;
            float stamina = player.m_stamina;
            try
            {
                With(new object[] { "EnableNegativeStamina", true, "NegativeStaminaFloor", -20f, "NegativeStaminaActionGate", "RequireCostWithinFloor" }, () =>
                {
                    // A sword swing costs 20: at 10 it may start and spends below zero, then the next is out of reach.
                    player.m_stamina = 10f;
                    // 10 − 20 = −10 stays within the −20 floor, so the swing starts.
                    Assert.True(player.StartAttack(null, false));
                    Host.Step(1);
                    Assert.Equal(-10f, player.m_stamina, 3);
                    // −10 − 20 = −30 would pass the floor, so the next swing is refused.
                    Assert.False(player.StartAttack(null, false));
                    // Spending 40 stops at the floor of −20.
                    player.UseStamina(40f);
                    Assert.Equal(-20f, player.m_stamina, 3);
                });
            }
            finally
            {
                player.m_stamina = stamina;
                // Attack state is cleared so the next test starts with no attack running.
                player.m_currentAttack = player.m_previousAttack = null;
            }
        }

        [Fact]
        public void AMealsEndBringsStaminaAndEitrDownToTheNewMaxButKeepsNegativeStamina()
        {
            Player player = Host.Player;
            float stamina = player.m_stamina;
            float eitr = player.m_eitr;
            // A meal of two seconds, with eitr; returns the meal, eaten.
            ItemDrop.ItemData Eat()
            {
                ItemDrop.ItemData meal = Food("$test_short_food", 20f, 0f);
                meal.m_shared.m_foodBurnTime = 2f;
                meal.m_shared.m_foodEitr = 30f;
                player.EatFood(meal);
                return meal;
            }
            try
            {
                ItemDrop.ItemData meal = Eat();
                player.m_stamina = player.m_maxStamina;
                player.m_eitr = player.m_maxEitr;
                // 150 frames are 3 s, past the meal's 2 s.
                Host.Step(150);
                Assert.DoesNotContain(player.m_foods, food => food.m_item == meal);
                // Max stamina falls back to the base.
                Assert.Equal(player.m_baseStamina, player.m_maxStamina, 3);
                // Stamina and eitr come down to the new maxes.
                Assert.Equal(player.m_maxStamina, player.m_stamina, 3);
                Assert.Equal(player.m_maxEitr, player.m_eitr, 3);
                // A 10 s delay keeps regen from lifting the −10 within the next 3 s.
                With(new object[] { "EnableNegativeStamina", true, "NegativeStaminaFloor", -20f, "StaminaRegenerationDelaySeconds", 10f }, () =>
                {
                    // A sword swing of 20 at 10, then the meal runs out: the max changes and the stamina stays below 0.
                    meal = Eat();
                    player.m_stamina = 10f;
                    Assert.True(player.StartAttack(null, false));
                    Host.Step(150);
                    Assert.DoesNotContain(player.m_foods, food => food.m_item == meal);
                    // The meal's end left the negative stamina as it was.
                    Assert.Equal(-10f, player.m_stamina, 3);
                });
            }
            finally
            {
                player.m_stamina = stamina;
                player.m_eitr = eitr;
                player.m_currentAttack = player.m_previousAttack = null;
            }
        }

        [Fact]
        public void RunningIsFreeOutOfCombatUntilACreatureIsAlerted()
        {
            Player player = Host.Player;
            float stamina = player.m_stamina;
            var creature = new GameObject("Greyling");
            creature.AddComponent<Character>();
            // A BaseAI on the creature lets its alert state be switched.
            BaseAI ai = creature.AddComponent<BaseAI>();
            try
            {
                With(new object[] { "NoRunStaminaConsumptionOutOfCombat", true }, () =>
                {
                    // A run of half a second, held with full stamina, then again once the creature is alerted and
                    // once it is calm again.
                    player.m_stamina = player.m_maxStamina;
                    player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                    // Half a second of running out of combat costs nothing.
                    Host.Step(25);
                    Assert.Equal(player.m_maxStamina, player.m_stamina, 3);
                    ai.SetAlerted(true);
                    Host.Step(25);
                    // Once alerted, half a second drains half of the run drain rate.
                    Assert.Equal(player.m_maxStamina - player.m_runStaminaDrain * 0.5f, player.m_stamina, 3);
                    ai.SetAlerted(false);
                    float calm = player.m_stamina;
                    Host.Step(25);
                    // Calm again, running is free once more.
                    Assert.Equal(calm, player.m_stamina, 3);
                });
            }
            finally
            {
                player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                player.m_stamina = stamina;
                UnityEngine.Object.Destroy(creature);
            }
        }
    }
}
