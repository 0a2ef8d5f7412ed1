using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ZendeTra.Tests
{
    /// <summary>
    /// Combat jobs 13-27 (shared/gaps/jobs.md section B), driven through the game methods the plug-in patches:
    /// the local player swings its iron sword (Humanoid.StartAttack, then the hit frame's OnAttackTrigger and
    /// DoMeleeAttack) at stand-in enemies, blocks with Humanoid.BlockAttack, and so on.
    /// </summary>
    public class CombatTests
    {
        [Fact]
        public void RoleTuningGivesEachSwingOfTheComboItsOwnDamage()
        {
            // Job 13: per-weapon, per-role attack tuning.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                // The stand-in animator plays no attack states, so one action at a time would hold the second swing.
                scene.Set("Animation", "One action at a time", false);
                scene.Set("One-Handed Swords - Damage", "Primary 1 - damage rate multiplier", 2f);
                scene.Set("One-Handed Swords - Damage", "Primary 2 - damage rate multiplier", 0.5f);
                Assert.True(scene.Swing());
                Assert.Equal(980f, enemy.m_health, 3);
                Assert.True(scene.Swing());
                Assert.Equal(1, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(975f, enemy.m_health, 3);

                scene.Set("One-Handed Swords - Damage", "Secondary - damage rate multiplier", 3f);
                scene.NextSwing();
                Assert.True(scene.Swing(true));
                Assert.Equal(945f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void SpearAlternateMovesetSwingsWithTheAtgeirCombo()
        {
            // Job 14: the spear's alternate moveset borrows the atgeir's primary attack (a three-swing combo in the game).
            using (CombatScene scene = new CombatScene())
            {
                Attack atgeir = ObjectDB.instance.GetItemPrefab("AtgeirBronze").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                ItemDrop.ItemData spear = scene.Sword.Clone();
                spear.m_shared = new ItemDrop.ItemData.SharedData();
                spear.m_dropPrefab = null;
                spear.m_shared.m_name = "$item_spear_bronze";
                spear.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                spear.m_shared.m_animationState = scene.Sword.m_shared.m_animationState;
                spear.m_shared.m_skillType = Skills.SkillType.Spears;
                spear.m_shared.m_attack.m_attackAnimation = "spear_poke";
                scene.Player.EquipItem(spear);
                try
                {
                    Assert.True(scene.Player.StartAttack(null, false));
                    Assert.Equal("atgeir", scene.Player.m_currentAttack.m_attackAnimation);
                    Assert.Equal(3, scene.Player.m_currentAttack.m_attackChainLevels);
                    Assert.Equal("spear_poke", spear.m_shared.m_attack.m_attackAnimation);

                    scene.NextSwing();
                    scene.Set("Spears - Animation", "Use alternate moveset", false);
                    Assert.True(scene.Player.StartAttack(null, false));
                    Assert.Equal("spear_poke", scene.Player.m_currentAttack.m_attackAnimation);
                }
                finally
                {
                    scene.NextSwing();
                    scene.Player.EquipItem(scene.Sword);
                }
            }
        }

        [Fact]
        public void RunningAttackForcesItsSwingAndDamageOnlyAboveTheSpeedThreshold()
        {
            // Job 15: running attacks (the sword's running attack is its third swing, chain level 2).
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Running Attack", "Running attack damage multiplier", 2f);
                scene.Player.m_run = scene.Player.m_running = true;
                scene.Player.m_moveDir = Vector3.forward;
                scene.Player.m_currentVel = Vector3.forward * 4f;
                Assert.True(scene.Swing());
                Assert.Equal(0, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(990f, enemy.m_health, 3);

                scene.NextSwing();
                scene.Player.m_currentVel = Vector3.forward * 10f;
                Assert.True(scene.Swing());
                Assert.Equal(2, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(970f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void JumpAttackHitsHarderAndIsAllowedOncePerJump()
        {
            // Job 16: jump attacks, with the default restriction of one attack per jump.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Jump Attack", "Jump attack damage multiplier", 3f);
                scene.Player.m_onGround = false;
                scene.Player.m_lastGroundTouch = scene.Player.m_jumpTimer = 2f;
                Assert.True(scene.Swing());
                Assert.Equal(970f, enemy.m_health, 3);
                Assert.False(scene.Swing());
                Assert.Equal(970f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void JumpInvincibilityDodgesHitsForItsWindowOnly()
        {
            // Job 18: jump i-frames. Character.Jump opens the window; RPC_Damage then finds the player dodging.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Jump Attacks", "Jump invincibility frames", true);
                scene.Player.m_moveDir = Vector3.forward;
                scene.Player.m_lastGroundTouch = 0.5f;
                scene.Player.Jump();
                Assert.True(scene.Player.IsDodgeInvincible());
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(100f, scene.Player.m_health, 3);

                Host.Step(30);
                Assert.False(scene.Player.IsDodgeInvincible());
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(80f, scene.Player.m_health, 3);
            }
        }

        [Fact]
        public void JumpInvincibilityIsRefusedStandingStillOrMidAttack()
        {
            // The rules job 18 rests on: a jump in place or during an attack gets no i-frames.
            using (CombatScene scene = new CombatScene())
            {
                scene.Set("Jump Attacks", "Jump invincibility frames", true);
                scene.Player.m_lastGroundTouch = 0.5f;
                scene.Player.Jump();
                Assert.False(scene.Player.IsDodgeInvincible());

                scene.Player.m_moveDir = Vector3.forward;
                scene.Player.m_lastGroundTouch = 0.5f;
                Assert.True(scene.Player.StartAttack(null, false));
                scene.Player.Jump();
                Assert.False(scene.Player.IsDodgeInvincible());
            }
        }

        [Fact]
        public void AttackPressedDuringARollBecomesTheRollAttack()
        {
            // Job 17: the dodge trigger opens the roll, the attack press lands during it, and the attack that
            // starts as the roll ends is the roll attack (the sword's second swing, at the roll multiplier).
            // One action at a time is off: the stand-in animator plays no roll states, so the arbiter would
            // still see the roll running.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Roll Attack", "Roll attack damage multiplier", 4f);
                scene.Set("Animation", "One action at a time", false);
                Player player = scene.Player;
                try
                {
                    player.m_inDodge = true;
                    player.m_zanim.RPC_SetTrigger(0L, "dodge");
                    player.m_attack = true;
                    player.PlayerAttackInput(0.02f);
                    player.m_attack = false;
                    player.m_inDodge = false;
                    Assert.True(scene.Swing());
                    Assert.Equal(1, player.m_currentAttack.m_currentAttackCainLevel);
                    Assert.Equal(960f, enemy.m_health, 3);
                }
                finally
                {
                    // The next input frame, with the buffered press spent, closes the roll opportunity.
                    player.m_queuedAttackTimer = 0f;
                    player.PlayerAttackInput(0.02f);
                    player.m_animator.ResetTrigger(Animator.StringToHash("dodge"));
                }
            }
        }

        [Fact]
        public void InputBuffersHoldPressesForTheirConfiguredTime()
        {
            // Job 19: input buffering of attack and dodge presses.
            using (CombatScene scene = new CombatScene())
            {
                scene.Set("Input Buffering", "Primary attack buffer seconds", 0.2f);
                scene.Set("Input Buffering", "Dodge buffer seconds", 0.1f);
                scene.Player.m_attack = true;
                scene.Player.PlayerAttackInput(0.02f);
                scene.Player.m_attack = false;
                Assert.Equal(0.2f, scene.Player.m_queuedAttackTimer, 3);
                scene.Player.Dodge(Vector3.forward);
                Assert.Equal(0.1f, scene.Player.m_queuedDodgeTimer, 3);
                scene.Player.m_queuedAttackTimer = scene.Player.m_queuedDodgeTimer = 0f;
            }
        }

        [Fact]
        public void EmotesCannotCancelAnAttackUnlessAllowed()
        {
            // Job 19: no emote canceling.
            using (CombatScene scene = new CombatScene())
            {
                Assert.True(scene.Player.StartAttack(null, false));
                Assert.False(scene.Player.StartEmote("wave"));
                scene.Set("Animation", "Block emote canceling", false);
                Assert.True(scene.Player.StartEmote("wave"));
            }
        }

        [Fact]
        public void AttackMovementAndAnimationSpeedApplyOnlyWhileAttacking()
        {
            // Job 20: attack movement and attack animation speed.
            using (CombatScene scene = new CombatScene())
            {
                Player player = scene.Player;
                Animator animator = player.m_animator;
                try
                {
                    scene.Set("One-Handed Swords - Attack Movement", "Primary 1 - attack movement modifier", 0.5f);
                    scene.Set("Animation", "Global attack animation speed multiplier", 1.5f);
                    Assert.Equal(1f, player.GetAttackSpeedFactorMovement());
                    Assert.Equal(1f, animator.speed);
                    Assert.True(player.StartAttack(null, false));
                    Assert.Equal(0.5f, player.GetAttackSpeedFactorMovement(), 3);
                    Assert.Equal(1.5f, animator.speed, 3);
                }
                finally
                {
                    scene.NextSwing();
                }
            }
        }

        [Fact]
        public void HitRayRangeMultiplierLengthensTheSwingWhileItHits()
        {
            // Job 21: hit rays and multi-target penalty, as in force when the hit lands; the weapon's own attack is left as it was.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Hit Ray", "Global hit ray range multiplier", 2f);
                Assert.True(scene.Swing());
                Assert.Equal(3f, enemy.RangeAtHit, 3);
                Assert.Equal(1.5f, scene.Sword.m_shared.m_attack.m_attackRange, 3);

                // The multi-target penalty is the game's per-hit damage split, switched per role.
                Assert.False(enemy.LowerDamagePerHitAtHit);
                scene.Set("One-Handed Swords - Multi Target Penalty", "Primary 1 - multi target damage penalty", CombatScene.PluginEnum("AttackMultiTargetDamagePenaltyMode", "Enabled"));
                scene.NextSwing();
                Assert.True(scene.Swing());
                Assert.True(enemy.LowerDamagePerHitAtHit);
            }
        }

        [Fact]
        public void GlobalDamageMultiplierScalesThePlayersHits()
        {
            // Job 22: damage dealt.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Damage", "Global damage multiplier", 3f);
                Assert.True(scene.Swing());
                Assert.Equal(970f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void SneakBonusOfAPlayersHitIsTheConfiguredOne()
        {
            // Job 23: sneak damage. The hit leaves Character.Damage carrying the configured sneak bonus
            // (global multiplier, scaled by Sneak level: 0 here) in place of the weapon's own.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Stealth", "Global sneak damage multiplier", 4f);
                HitData hit = CombatScene.Hit(scene.Player, 10f);
                hit.m_backstabBonus = 3f;
                enemy.Damage(hit);
                Assert.Equal(4f, hit.m_backstabBonus, 3);
            }
        }

        [Fact]
        public void PoiseMultipliersCutTheStaggerEachSideBuildsUp()
        {
            // Job 24: stagger and poise.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                Assert.True(scene.Swing());
                Assert.Equal(10f, enemy.m_staggerDamage, 3);
                scene.Set("Staggering", "Enemy poise multiplier", 2f);
                scene.NextSwing();
                Assert.True(scene.Swing());
                Assert.Equal(15f, enemy.m_staggerDamage, 3);

                // Enemy poise is not the player's: a hit on the player builds its full stagger until player poise is raised.
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(20f, scene.Player.m_staggerDamage, 3);
                scene.Set("Staggering", "Player poise multiplier", 4f);
                scene.Player.m_staggerDamage = 0f;
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(5f, scene.Player.m_staggerDamage, 3);
            }
        }

        [Fact]
        public void KnockbackOfPlayerAndEnemyHitsIsScaledBySide()
        {
            // Job 24: knockback. The push force a hit carries out of Character.Damage.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Knockback", "Global player knockback multiplier", 0.5f);
                scene.Set("Knockback", "Enemy knockback dealt multiplier", 2f);
                HitData hit = CombatScene.Hit(scene.Player, 10f);
                hit.m_pushForce = 10f;
                enemy.Damage(hit);
                Assert.Equal(5f, hit.m_pushForce, 3);

                hit = CombatScene.Hit(enemy, 10f);
                hit.m_pushForce = 10f;
                scene.Player.Damage(hit);
                Assert.Equal(20f, hit.m_pushForce, 3);
            }
        }

        [Fact]
        public void HyperarmorCutsTheStaggerThePlayerTakes()
        {
            // Job 25: hyperarmor (the stance kind, active while the sword is held).
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - stagger taken multiplier during hyper armor", 0.25f);
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(20f, scene.Player.m_staggerDamage, 3);

                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - hyper armor mode", CombatScene.PluginEnum("HyperArmorMode", "WhileHoldingWeaponType"));
                scene.Player.m_staggerDamage = 0f;
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(5f, scene.Player.m_staggerDamage, 3);
            }
        }

        [Fact]
        public void BlockArmorAndParryWindowMultipliersChangeTheBlock()
        {
            // Job 26: blocking and parry.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                ItemDrop.ItemData shield = new ItemDrop.ItemData();
                shield.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
                shield.m_shared.m_name = "$item_shield_wood";
                shield.m_shared.m_blockPower = 10f;
                scene.Player.EquipItem(shield);
                try
                {
                    scene.Player.m_blocking = true;
                    scene.Player.m_blockTimer = 1f;
                    HitData hit = CombatScene.Hit(enemy, 30f);
                    Assert.True(scene.Player.BlockAttack(hit, enemy));
                    Assert.Equal(20f, hit.GetTotalDamage(), 3);
                    scene.Set("Blocking and Parry", "Global block armor multiplier", 2f);
                    hit = CombatScene.Hit(enemy, 30f);
                    Assert.True(scene.Player.BlockAttack(hit, enemy));
                    Assert.Equal(10f, hit.GetTotalDamage(), 3);

                    // Parry: a block 0.4 s old is too late for the game's window (no stagger for the attacker),
                    // until the window is doubled; the block timer is put back after.
                    scene.Player.m_blockTimer = 0.4f;
                    enemy.m_staggerDamage = 5f;
                    Assert.True(scene.Player.BlockAttack(CombatScene.Hit(enemy, 30f), enemy));
                    Assert.Equal(5f, enemy.m_staggerDamage, 3);
                    scene.Set("Blocking and Parry", "Global parry window time multiplier", 2f);
                    Assert.True(scene.Player.BlockAttack(CombatScene.Hit(enemy, 30f), enemy));
                    Assert.Equal(0.4f, scene.Player.m_blockTimer, 3);
                    Assert.Equal(0f, enemy.m_staggerDamage, 3);
                }
                finally
                {
                    scene.Player.UnequipItem(shield);
                    scene.Player.m_blockTimer = 0f;
                }
            }
        }

        [Fact]
        public void ArmorClassMultipliersFollowTheMovementPenalty()
        {
            // Job 27: armor classes, classified by the piece's movement penalty (heavy, medium, light).
            using (CombatScene scene = new CombatScene())
            {
                ItemDrop.ItemData chest = new ItemDrop.ItemData();
                chest.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
                chest.m_shared.m_name = "$item_chest_test";
                chest.m_shared.m_armor = 20f;
                chest.m_shared.m_movementModifier = -0.05f;
                scene.Set("Armor", "Heavy armor base armor multiplier", 2f);
                Assert.Equal(40f, chest.GetArmor(), 3);
                scene.Set("Armor", "Medium armor base armor multiplier", 3f);
                chest.m_shared.m_movementModifier = -0.02f;
                Assert.Equal(60f, chest.GetArmor(), 3);
                chest.m_shared.m_movementModifier = 0f;
                Assert.Equal(20f, chest.GetArmor(), 3);
            }
        }

        [Fact]
        public void DamageTuningIsClampedAndFollowsTheMasterAndWeaponSwitches()
        {
            // The rules jobs 13 and 22 rest on: the global multiplier is clamped to 10; the per-weapon Damage
            // switch drops the per-role rate; the master switch turns all tuning off (vanilla damage).
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Damage", "Global damage multiplier", 50f);
                Assert.True(scene.Swing());
                Assert.Equal(900f, enemy.m_health, 3);

                scene.Set("Damage", "Global damage multiplier", 1f);
                scene.Set("One-Handed Swords - Damage", "Primary 1 - damage rate multiplier", 2f);
                scene.Set("Damage", "Apply mod damage for one handed sword", false);
                scene.NextSwing();
                enemy.m_health = 1000f;
                Assert.True(scene.Swing());
                Assert.Equal(990f, enemy.m_health, 3);

                scene.Set("Damage", "Apply mod damage for one handed sword", true);
                scene.Set("Damage", "Global damage multiplier", 3f);
                scene.Set("General", "Apply mod options", false);
                scene.NextSwing();
                enemy.m_health = 1000f;
                Assert.True(scene.Swing());
                Assert.Equal(990f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void PlayerDamageTakenScalesAHitThatTravelsTheDamageRpc()
        {
            // Job 22: player damage taken. Character.Damage sends the hit as RPC_Damage to the victim's owner (this
            // game), which applies it: it arrives scaled by the multiplier.
            using (CombatScene scene = new CombatScene())
            {
                Humanoid enemy = scene.Networked<Humanoid>("Enemy");
                enemy.m_faction = Character.Faction.Undead;
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(80f, scene.Player.m_health, 3);
                scene.Set("Damage", "Global player damage taken multiplier", 0.5f);
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(70f, scene.Player.m_health, 3);
            }
        }

        [Fact]
        public void FlankBonusTravelsInTheHitMessageAndIsJudgedByTheVictimsOwner()
        {
            // Job 23: flank damage. The attacker's side sends the flank bonus in the plug-in's hit message; the
            // victim's owner (this game) applies it when the hit arrives from the rear sector, here from behind.
            using (CombatScene scene = new CombatScene())
            {
                Humanoid enemy = scene.Networked<Humanoid>("Enemy");
                enemy.m_faction = Character.Faction.Undead;
                enemy.m_health = enemy.m_maxHealth = 1000f;
                scene.Set("Backstab", "Backstab PvE rear angle degrees", 0f);
                enemy.Damage(CombatScene.Hit(scene.Player, 20f));
                Assert.Equal(980f, enemy.m_health, 3);
                scene.Set("Backstab", "Backstab PvE rear angle degrees", 120f);
                enemy.Damage(CombatScene.Hit(scene.Player, 20f));
                Assert.Equal(950f, enemy.m_health, 3);
            }
        }
    }

    /// <summary>
    /// A stand-in enemy whose owner applies each hit at once, as the damage RPC would on the owner's game; it notes
    /// the attacker's hit-ray range and per-hit damage split in force when the hit lands.
    /// </summary>
    public class CombatDummy : Humanoid
    {
        public float RangeAtHit;
        public bool LowerDamagePerHitAtHit;

        public override void Damage(HitData hit)
        {
            Humanoid attacker = hit.GetAttacker() as Humanoid;
            RangeAtHit = attacker != null && attacker.m_currentAttack != null ? attacker.m_currentAttack.m_attackRange : 0f;
            LowerDamagePerHitAtHit = attacker != null && attacker.m_currentAttack != null && attacker.m_currentAttack.m_lowerDamagePerHit;
            base.Damage(hit);
            RPC_Damage(0L, hit);
        }
    }

    /// <summary>Settings changed for one test (through the plug-in's ConfigFile) and the world put back after it.</summary>
    internal sealed class CombatScene : IDisposable
    {
        private readonly List<KeyValuePair<ConfigEntryBase, object>> _saved = new List<KeyValuePair<ConfigEntryBase, object>>();
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private readonly HitData.DamageTypes _swordDamage;
        private readonly ItemDrop.ItemData.AnimationState _animationState;
        private readonly float _stamina;
        private readonly float _maxStamina;
        private readonly float _health;
        private readonly float _maxHealth;

        internal CombatScene()
        {
            PluginHost.Start();
            Player = Host.Player;
            Sword = Player.GetCurrentWeapon();
            _swordDamage = Sword.m_shared.m_damages;
            _stamina = Player.m_stamina;
            _maxStamina = Player.m_maxStamina;
            _health = Player.m_health;
            _maxHealth = Player.m_maxHealth;
            _animationState = Sword.m_shared.m_animationState;
            // The game's one-handed state, which the stand-in enum does not name (its first value is TwoHandedClub).
            Sword.m_shared.m_animationState = (ItemDrop.ItemData.AnimationState)(-1);
            Sword.m_shared.m_damages.m_slash = 10f;
            Player.m_stamina = Player.m_maxStamina = 100f;
            Player.m_health = Player.m_maxHealth = 100f;
        }

        internal Player Player { get; }

        internal ItemDrop.ItemData Sword { get; }

        internal void Set(string section, string key, object value)
        {
            ConfigEntryBase entry = PluginHost.Setting(section, key);
            _saved.Add(new KeyValuePair<ConfigEntryBase, object>(entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        internal CombatDummy Enemy()
        {
            CombatDummy enemy = new GameObject("Enemy").AddComponent<CombatDummy>();
            enemy.m_faction = Character.Faction.Undead;
            enemy.m_health = enemy.m_maxHealth = 1000f;
            enemy.m_collider = enemy.gameObject.AddComponent<CapsuleCollider>();
            enemy.transform.position = Player.transform.position + Vector3.forward;
            _spawned.Add(enemy.gameObject);
            return enemy;
        }

        /// <summary>A character with a network view owned by this game, so its damage travels the game's RPC_Damage.</summary>
        internal T Networked<T>(string name) where T : Character
        {
            GameObject go = new GameObject(name);
            go.AddComponent<ZNetView>();
            T character = go.AddComponent<T>();
            character.transform.position = Player.transform.position + Vector3.forward;
            _spawned.Add(go);
            return character;
        }

        /// <summary>One swing as the game runs it: the attack starts, then its hit frame triggers the hit.</summary>
        internal bool Swing(bool secondary = false)
        {
            bool started = Player.StartAttack(null, secondary);
            if (started)
            {
                Player.OnAttackTrigger();
            }
            return started;
        }

        /// <summary>Lets the last swing end, so the next one starts a fresh combo.</summary>
        internal void NextSwing()
        {
            Player.m_currentAttack?.Stop();
            Player.m_currentAttack = null;
            Player.m_previousAttack = null;
            Host.Step(1);
        }

        internal static object PluginEnum(string type, string value)
        {
            return Enum.Parse(typeof(ZendeTraPlugin).Assembly.GetType("ZendeTra." + type, true), value);
        }

        // A hit on the player as the game takes it: Damage sends it through the player's RPC_Damage.
        internal void HitPlayer(Character attacker, float slash)
        {
            Player.Damage(Hit(attacker, slash));
        }

        internal static HitData Hit(Character attacker, float slash)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.m_dir = Vector3.forward;
            hit.SetAttacker(attacker);
            return hit;
        }

        public void Dispose()
        {
            for (int i = _saved.Count - 1; i >= 0; i--)
            {
                _saved[i].Key.BoxedValue = _saved[i].Value;
            }
            foreach (GameObject go in _spawned)
            {
                UnityEngine.Object.Destroy(go);
            }
            Player.m_currentAttack?.Stop();
            Player.m_currentAttack = null;
            Player.m_previousAttack = null;
            Player.m_staggerDamage = 0f;
            Player.m_onGround = true;
            Player.m_inDodge = false;
            Player.m_lastGroundTouch = 0f;
            Player.m_run = Player.m_running = Player.m_blocking = false;
            Player.m_moveDir = Player.m_currentVel = Vector3.zero;
            Sword.m_shared.m_damages = _swordDamage;
            Sword.m_shared.m_animationState = _animationState;
            Player.m_stamina = _stamina;
            Player.m_maxStamina = _maxStamina;
            Player.m_health = _health;
            Player.m_maxHealth = _maxHealth;
            Host.Step(1);
        }
    }
}
