using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace ZendeTra.Tests
{
    /// <summary>
    /// The plug-in's combat, driven through the game methods the plug-in patches:
    /// the local player swings its iron sword (Humanoid.StartAttack, then the hit frame's OnAttackTrigger and
    /// DoMeleeAttack) at stand-in enemies, blocks with Humanoid.BlockAttack, and so on.
    /// </summary>
    public class CombatTests
    {
        [Fact]
        public void RoleTuningGivesEachSwingOfTheComboItsOwnDamage()
        {
            // Per-weapon, per-role attack tuning.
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

                // The swing ends by itself; a second later the combo starts over.
                scene.NextSwing();
                Assert.False(scene.Player.InAttack());
                Assert.True(scene.Swing());
                Assert.Equal(0, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(955f, enemy.m_health, 3);

                scene.Set("One-Handed Swords - Damage", "Secondary - damage rate multiplier", 3f);
                scene.NextSwing();
                Assert.True(scene.Swing(true));
                Assert.Equal(925f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void SpearAlternateMovesetSwingsWithTheAtgeirCombo()
        {
            // The spear's alternate moveset borrows the atgeir's primary attack (a three-swing combo in the game).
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
        public void SledgeAlternateMovesetSwingsWithTheBattleaxeComboAndDirectHitRays()
        {
            // The sledge's alternate moveset borrows the battleaxe's combo; its first swing is the sledge's slam,
            // its second a direct hit ray that strikes the Fallen Warrior in front.
            using (CombatScene scene = new CombatScene())
            {
                Humanoid warrior = scene.Creature();
                warrior.m_baseAI.SetAlerted(true);
                scene.Set("Sledges - Animation", "Use alternate moveset", true);
                scene.Player.EquipItem(PluginHost.Item("SledgeIron"));
                try
                {
                    Assert.True(scene.Swing());
                    Assert.Equal("battleaxe", scene.Player.m_currentAttack.m_attackAnimation);
                    float health = warrior.m_health;
                    Host.Step(10);
                    Assert.True(scene.Swing());
                    Assert.Equal(Attack.AttackType.Horizontal, scene.Player.m_currentAttack.m_attackType);
                    Assert.True(warrior.m_health < health);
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
            // Running attacks (the sword's running attack is its third swing, chain level 2, the last of its chain,
            // which the game doubles).
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Running Attack", "Running attack damage multiplier", 2f);
                // Run held, moving forward: the player runs at its run speed, short of a minimum of 50 m/s.
                scene.Set("One-Handed Swords - Running Attack", "Running attack minimum velocity", 50f);
                scene.Player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
                Host.Step(1);
                Assert.True(scene.Player.IsRunning());
                Assert.True(scene.Swing());
                Assert.Equal(0, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(990f, enemy.m_health, 3);

                scene.NextSwing();
                scene.Set("One-Handed Swords - Running Attack", "Running attack minimum velocity", 5f);
                // The player has run on past it: another stands ahead.
                enemy = scene.Enemy();
                Assert.True(scene.Swing());
                Assert.Equal(2, scene.Player.m_currentAttack.m_currentAttackCainLevel);
                Assert.Equal(960f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void JumpAttackHitsHarderAndIsAllowedOncePerJump()
        {
            // Jump attacks, with the sword's default restriction of one jump attack per jump: the swing waits
            // out the early part of the jump (0.2 s in the air), and a second air swing is a plain one. The landing
            // gives the next jump its jump attack again. The sword's jump attack is its third swing, which the game
            // doubles as the last of its chain.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Jump Attack", "Jump attack damage multiplier", 3f);
                scene.Player.Jump();
                Assert.False(scene.Swing());
                Host.Step(12);
                Assert.True(scene.Swing());
                Assert.Equal(940f, enemy.m_health, 3);
                // Its hit-stop over, the swing has ended.
                Host.Step(6);
                Assert.True(scene.Swing());
                Assert.Equal(930f, enemy.m_health, 3);

                Host.Step(50);
                Assert.True(scene.Player.IsOnGround());
                scene.Player.Jump();
                Host.Step(12);
                Assert.True(scene.Swing());
                Assert.Equal(870f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void JumpInvincibilityDodgesHitsForItsWindowOnly()
        {
            // Jump i-frames. Character.Jump opens the window; RPC_Damage then finds the player dodging, which shows
            // the player's perfect-dodge effect.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Jump Attacks", "Jump invincibility frames", true);
                scene.Player.m_moveDir = Vector3.forward;
                scene.Player.Jump();
                Assert.True(scene.Player.IsDodgeInvincible());
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(100f, scene.Player.m_health, 3);
                GameObject effect = GameObject.Find("fx_perfect_dodge(Clone)");
                Assert.NotNull(effect);
                UnityEngine.Object.Destroy(effect);

                Host.Step(30);
                Assert.False(scene.Player.IsDodgeInvincible());
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(80f, scene.Player.m_health, 3);
            }
        }

        [Fact]
        public void JumpInvincibilityIsRefusedStandingStillOrMidAttack()
        {
            // The rules of jump i-frames: a jump in place or during an attack gets no i-frames.
            using (CombatScene scene = new CombatScene())
            {
                scene.Set("Jump Attacks", "Jump invincibility frames", true);
                scene.Player.Jump();
                Assert.False(scene.Player.IsDodgeInvincible());

                // Back on the ground, moving, and mid-attack; one action at a time is off, so the jump itself goes ahead.
                Host.Step(60);
                scene.Player.m_moveDir = Vector3.forward;
                scene.Set("Animation", "One action at a time", false);
                Assert.True(scene.Player.StartAttack(null, false));
                scene.Player.Jump();
                Assert.False(scene.Player.IsOnGround());
                Assert.False(scene.Player.IsDodgeInvincible());
            }
        }

        [Fact]
        public void JumpPressedWhileBlockingRollsUnlessTheRollIsDisabled()
        {
            // The game turns block + jump into a dodge roll; with Disable jump block roll on, it is a jump.
            using (CombatScene scene = new CombatScene())
            {
                Player player = scene.Player;
                foreach (bool disabled in new[] { false, true })
                {
                    scene.Set("Jump Attacks", "Disable jump block roll", disabled);
                    player.SetControls(Vector3.forward, false, false, false, false, true, true, false, false, false, false, false);
                    Host.Step(1);
                    player.SetControls(Vector3.forward, false, false, false, false, true, true, true, false, false, false, false);
                    Host.Step(1);
                    Assert.Equal(!disabled, player.InDodge());
                    Assert.Equal(disabled, !player.IsOnGround());
                    player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
                    Host.Step(50);
                }
            }
        }

        [Fact]
        public void AttackPressedDuringARollBecomesTheRollAttack()
        {
            // The roll pressed starts on the next frame (its dodge trigger) and no hit lands while it lasts;
            // the attack pressed during it waits in the buffer and starts by itself as the roll ends (the stand-in
            // animator takes the trigger and plays no roll): the roll attack, the sword's second swing, at the roll
            // multiplier.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Roll Attack", "Roll attack damage multiplier", 4f);
                Player player = scene.Player;
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, true);
                Host.Step(1);
                Assert.True(player.InDodge());
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(100f, player.m_health, 3);
                RollThenPressAttack(player);
                Assert.False(player.InDodge());
                Assert.True(player.InAttack());
                Assert.Equal(1, player.m_currentAttack.m_currentAttackCainLevel);
                player.OnAttackTrigger();
                Assert.Equal(960f, enemy.m_health, 3);
            }
        }

        /// <summary>The attack pressed for one frame during the roll, then let go for two.</summary>
        private static void RollThenPressAttack(Player player)
        {
            player.SetControls(Vector3.zero, true, false, false, false, false, false, false, false, false, false, false);
            Host.Step(1);
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Host.Step(2);
        }

        [Fact]
        public void FinisherRollAttackDividesOutTheGamesLastChainBonus()
        {
            // A roll attack that is the sword's third swing, its finisher, which the game multiplies as
            // the last swing of its chain (2x) and the plug-in's roll attack divides back out (halved): 10 x 4.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Roll Attack", "Roll attack used", CombatScene.PluginEnum("RunningAttackUsed", "Primary3"));
                scene.Set("One-Handed Swords - Roll Attack", "Roll attack damage multiplier", 4f);
                Player player = scene.Player;
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, true);
                Host.Step(1);
                RollThenPressAttack(player);
                Assert.Equal(2, player.m_currentAttack.m_currentAttackCainLevel);
                player.OnAttackTrigger();
                Assert.Equal(960f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void InputBuffersHoldPressesForTheirConfiguredTime()
        {
            // Input buffering. An attack pressed during a roll is dropped when its buffer is shorter than the
            // wait for the roll to end; the dodge press is held for its own buffer.
            using (CombatScene scene = new CombatScene())
            {
                scene.Set("Input Buffering", "Primary attack buffer seconds", 0.02f);
                scene.Set("Input Buffering", "Dodge buffer seconds", 0.1f);
                Player player = scene.Player;
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, true);
                Assert.Equal(0.1f, player.m_queuedDodgeTimer, 3);
                Host.Step(1);
                Assert.True(player.InDodge());
                RollThenPressAttack(player);
                Assert.False(player.InAttack());
            }
        }

        [Fact]
        public void EmotesCannotCancelAnAttackUnlessAllowed()
        {
            // No emote canceling.
            using (CombatScene scene = new CombatScene())
            {
                Assert.True(scene.Player.StartAttack(null, false));
                Assert.False(scene.Player.StartEmote("wave"));
                scene.Set("Animation", "Block emote canceling", false);
                Assert.True(scene.Player.StartEmote("wave"));
            }
        }

        [Fact]
        public void AttackMovementRotationAndAnimationSpeedApplyWhileAttackingAndAHitPauses()
        {
            // Attack movement, rotation and animation speed while the swing runs; its lunge moves the player and
            // stops at the enemy's body (5 cm ahead of the player's); its hit pauses the attacker.
            using (CombatScene scene = new CombatScene())
            {
                scene.Enemy(1.05f);
                Player player = scene.Player;
                Animator animator = player.m_animator;
                scene.Set("One-Handed Swords - Attack Movement", "Primary 1 - attack movement modifier", 0.5f);
                scene.Set("One-Handed Swords - Attack Movement", "Primary 1 - lunge distance multiplier", 0.5f);
                scene.Set("Animation", "Global attack animation speed multiplier", 1.5f);
                scene.Set("Hit-Stop / Hitlag", "Hit stop duration multiplier", 2f);
                Assert.Equal(1f, player.GetAttackSpeedFactorMovement());
                Assert.Equal(1f, player.GetAttackSpeedFactorRotation());
                Assert.Equal(1f, animator.speed);
                // The swing's own factors (0.2 each): movement times the modifier, turning times the sword's 1.5 and the
                // global 4 that the settings give.
                Assert.True(player.StartAttack(null, false));
                Assert.Equal(0.1f, player.GetAttackSpeedFactorMovement(), 3);
                Assert.Equal(1.2f, player.GetAttackSpeedFactorRotation(), 3);
                Assert.Equal(1.5f, animator.speed, 3);
                // The swing's root motion of 5 m, halved by the lunge distance multiplier, carries the player into the
                // enemy: its lunge stops at the enemy's body.
                float start = player.transform.position.z;
                player.AddRootMotion(Vector3.forward * 5f);
                Host.Step(1);
                Assert.Equal(start + 0.05f, player.transform.position.z, 3);

                // The game's 0.15 s hit-stop, times the global 2 and the sword's 0.6.
                player.OnAttackTrigger();
                Assert.Equal(0f, animator.speed);
                Assert.Equal(0.18f, player.m_animEvent.m_pauseTimer, 3);
                Host.Step(10);
                Assert.Equal(1.5f, animator.speed, 3);

                // With Lunges stop at targets off, the next combo's first swing goes its whole 2.5 m, past the enemy.
                scene.NextSwing();
                scene.Set("Attack movement and lunge", "Lunges stop at targets", false);
                Assert.True(player.StartAttack(null, false));
                player.AddRootMotion(Vector3.forward * 5f);
                Host.Step(1);
                Assert.Equal(start + 2.55f, player.transform.position.z, 3);
            }
        }

        [Fact]
        public void HitRayRangeMultiplierLengthensTheSwingAndThePenaltySharesItsDamage()
        {
            // The swing hits what its range reaches, as the range multiplier sets it while it hits (the
            // weapon's own attack is left as it was); the multi-target penalty shares the damage among its targets.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy(2.5f);
                CombatDummy far = scene.Enemy(8f);
                Assert.True(scene.Swing());
                Assert.Equal(1000f, enemy.m_health, 3);
                scene.NextSwing();
                scene.Set("Hit Ray", "Global hit ray range multiplier", 2f);
                Assert.True(scene.Swing());
                Assert.Equal(990f, enemy.m_health, 3);
                Assert.Equal(1000f, far.m_health, 3);
                Assert.Equal(1.5f, scene.Sword.m_shared.m_attack.m_attackRange, 3);

                CombatDummy second = scene.Enemy(2.5f);
                second.transform.position += Vector3.right;
                scene.Set("One-Handed Swords - Multi Target Penalty", "Primary 1 - multi target damage penalty", CombatScene.PluginEnum("AttackMultiTargetDamagePenaltyMode", "Enabled"));
                scene.NextSwing();
                Assert.True(scene.Swing());
                Assert.Equal(985f, enemy.m_health, 3);
                Assert.Equal(995f, second.m_health, 3);
            }
        }

        [Fact]
        public void GlobalDamageMultiplierScalesThePlayersHits()
        {
            // Damage dealt.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("Damage", "Global damage multiplier", 3f);
                Assert.True(scene.Swing());
                Assert.Equal(970f, enemy.m_health, 3);
            }
        }

        [Fact]
        public void BuildingDamageMultiplierScalesTheSwingsHitOnAWall()
        {
            // Damage to buildings. The swing hits the wall piece in front of the player, which loses the hit's
            // damage, scaled by the player's building damage multiplier.
            using (CombatScene scene = new CombatScene())
            {
                GameObject piece = new GameObject("woodwall");
                piece.AddComponent<BoxCollider>();
                piece.transform.position = scene.Player.transform.position + Vector3.forward;
                WearNTear wall = piece.AddComponent<WearNTear>();
                try
                {
                    Assert.True(scene.Swing());
                    Assert.Equal(90f, wall.m_health, 3);
                    scene.Set("Damage", "Player damage to buildings multiplier", 2f);
                    scene.NextSwing();
                    Assert.True(scene.Swing());
                    Assert.Equal(70f, wall.m_health, 3);
                }
                finally
                {
                    UnityEngine.Object.Destroy(piece);
                }
            }
        }

        [Fact]
        public void SneakAndExecutionBonusesMultiplyTheSwingsThatEarnThem()
        {
            // Sneak and execution damage. A Fallen Warrior facing the player has not noticed it: the first swing
            // takes the configured sneak bonus (global multiplier, scaled by Sneak level: 0 here) and staggers it; the
            // combo's next swing half a second later, on the still staggering warrior, takes the execution bonus.
            using (CombatScene scene = new CombatScene())
            {
                Humanoid warrior = scene.Creature();
                scene.Set("Animation", "One action at a time", false);
                scene.Set("One-Handed Swords - Damage", "Primary 2 - damage rate multiplier", 1f);
                scene.Set("Stealth", "Global sneak damage multiplier", 3f);
                scene.Set("Execution", "Global execution damage multiplier", 3f);
                Assert.True(scene.Swing());
                Assert.Equal(370f, warrior.m_health, 3);
                Host.Step(25);
                Assert.True(warrior.IsStaggering());
                Assert.True(scene.Swing());
                Assert.Equal(340f, warrior.m_health, 3);
            }
        }

        [Fact]
        public void CounterDamageHitsACreatureCaughtMidSwing()
        {
            // Counter damage. A Fallen Warrior that has noticed the player and is two frames into its own swing
            // takes the player's hit times the counter multiplier, which staggers it and stops its swing; once the stagger is
            // over, a hit is plain.
            using (CombatScene scene = new CombatScene())
            {
                Humanoid warrior = scene.Creature();
                warrior.m_baseAI.SetAlerted(true);
                warrior.EquipItem(PluginHost.Item("SwordIron"));
                scene.Set("One-Handed Swords - Counter Damage", "Primary 1 - counter damage enabled", true);
                scene.Set("One-Handed Swords - Counter Damage", "Primary 1 - counter damage multiplier", 3f);
                Assert.True(warrior.StartAttack(null, false));
                Host.Step(2);
                Assert.True(scene.Swing());
                Assert.Equal(370f, warrior.m_health, 3);
                scene.NextSwing();
                PluginHost.WaitOutStagger(warrior);
                Assert.True(scene.Swing());
                Assert.Equal(360f, warrior.m_health, 3);
            }
        }

        [Fact]
        public void PoiseMultipliersCutTheStaggerEachSideBuildsUp()
        {
            // Stagger and poise. An enemy's meter drains each frame at its decay speed; a full meter staggers
            // the creature (which stops its swing) and the player, and each logs its landing.
            using (CombatScene scene = new CombatScene())
            {
                scene.Set("Debug", "Debug logging", true);
                scene.Set("Debug", "Debug movement", true);
                Humanoid warrior = scene.Creature();
                warrior.m_baseAI.SetAlerted(true);
                Assert.True(scene.Swing());
                Assert.Equal(10f, warrior.m_staggerDamage, 3);
                scene.Set("Staggering", "Enemy poise multiplier", 2f);
                scene.NextSwing();
                Assert.True(scene.Swing());
                Assert.Equal(15f, warrior.m_staggerDamage, 3);
                // Ten frames drain 0.08 each (400 health x 0.05 / 5 x 0.02 s), twice that at double decay speed.
                scene.Set("Staggering", "Enemy stagger decay cooldown seconds", 0f);
                scene.Set("Staggering", "Enemy stagger decay speed multiplier", 2f);
                Host.Step(10);
                Assert.InRange(warrior.m_staggerDamage, 13f, 13.8f);
                scene.Set("Staggering", "Enemy poise multiplier", 1f);
                scene.Set("One-Handed Swords - Damage", "Primary 2 - damage rate multiplier", 1f);
                int logged = PluginHost.Log.Length;
                Host.Step(6);
                warrior.EquipItem(PluginHost.Item("SwordIron"));
                Assert.True(warrior.StartAttack(null, false));
                Assert.True(scene.Swing());
                Assert.Equal(0f, warrior.m_staggerDamage, 3);
                Assert.Contains(PluginHost.Log.Skip(logged), line => line.Contains("FallenWarrior(Clone): stagger landed"));
                Assert.False(warrior.InAttack());
                warrior.OnAttackTrigger();
                Assert.Equal(100f, scene.Player.m_health, 3);

                // Enemy poise is not the player's: a hit on the player builds its full stagger until player poise is raised.
                scene.HitPlayer(warrior, 20f);
                Assert.Equal(20f, scene.Player.m_staggerDamage, 3);
                scene.Set("Staggering", "Player poise multiplier", 4f);
                scene.HitPlayer(warrior, 20f);
                Assert.Equal(25f, scene.Player.m_staggerDamage, 3);
                scene.Set("Staggering", "Player poise multiplier", 1f);
                scene.HitPlayer(warrior, 20f);
                Assert.True(scene.Player.IsStaggering());
                Assert.Contains(PluginHost.Log.Skip(logged), line => line.Contains("Player(Clone): stagger landed"));
            }
        }

        [Fact]
        public void KnockbackOfPlayerAndEnemyHitsIsScaledBySideAndArmor()
        {
            // Knockback. The swing pushes the enemy by the sword's force, scaled for the player's side; an
            // enemy's hit pushes the player by its force scaled for the enemy's side, less a heavy chest's resistance.
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Player.m_lookDir = Vector3.forward;
                scene.Set("Knockback", "Global player knockback multiplier", 0.5f);
                scene.Set("Knockback", "Enemy knockback dealt multiplier", 2f);
                Assert.True(scene.Swing());
                Assert.Equal(15f, enemy.m_currentVel.magnitude, 3);

                HitData hit = CombatScene.Hit(enemy, 10f);
                hit.m_pushForce = 10f;
                scene.Player.Damage(hit);
                Assert.Equal(20f, scene.Player.m_currentVel.magnitude, 3);
                ItemDrop.ItemData chest = PluginHost.Item("ArmorChainChest");
                scene.Player.EquipItem(chest);
                // A frame of standing still stops the push.
                Host.Step(1);
                hit = CombatScene.Hit(enemy, 10f);
                hit.m_pushForce = 10f;
                scene.Player.Damage(hit);
                Assert.Equal(17f, scene.Player.m_currentVel.magnitude, 3);
            }
        }

        [Fact]
        public void HyperarmorCutsTheDamageAndStaggerThePlayerTakes()
        {
            // Hyperarmor (the stance kind, active while the sword is held).
            using (CombatScene scene = new CombatScene())
            {
                CombatDummy enemy = scene.Enemy();
                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - stagger taken multiplier during hyper armor", 0.25f);
                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - damage taken multiplier during hyper armor", 0.5f);
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(20f, scene.Player.m_staggerDamage, 3);
                Assert.Equal(80f, scene.Player.m_health, 3);

                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - hyper armor mode", CombatScene.PluginEnum("HyperArmorMode", "WhileHoldingWeaponType"));
                // The damage is cut before the hit's stagger is taken from it: 20 x 0.5 x 0.25.
                scene.Player.m_staggerDamage = 0f;
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(2.5f, scene.Player.m_staggerDamage, 3);
                Assert.Equal(70f, scene.Player.m_health, 3);

                // Until the hit ray's end: a hit outside a swing is whole, one a frame into the swing is cut.
                scene.Set("One-Handed Swords - Hyperarmor", "Primary 1 - hyper armor mode", CombatScene.PluginEnum("HyperArmorMode", "BeforeHitRayEnd"));
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(50f, scene.Player.m_health, 3);
                Assert.True(scene.Player.StartAttack(null, false));
                Host.Step(1);
                scene.HitPlayer(enemy, 20f);
                Assert.Equal(40f, scene.Player.m_health, 3);
            }
        }

        [Fact]
        public void BlockArmorAndParryWindowMultipliersChangeTheBlock()
        {
            // Blocking and parry. A creature's blockable hit on the blocking player goes through the block; a
            // block held 0.5 s is no parry, a fresh one is (the attacker is staggered), unless the shield may not parry
            // (the plug-in caps its timed block bonus at 1).
            using (CombatScene scene = new CombatScene())
            {
                Humanoid warrior = scene.Creature();
                warrior.EquipItem(PluginHost.Item("SwordIron"));
                scene.Player.EquipItem(PluginHost.Item("ShieldWood"));
                // The warrior's own swing (its sword's 10) hits, and once the block is up, the next is blocked.
                Assert.True(warrior.StartAttack(null, false));
                warrior.OnAttackTrigger();
                Assert.Equal(90f, scene.Player.m_health, 3);
                Block(scene.Player, true);
                Host.Step(25);
                Assert.True(warrior.StartAttack(null, false));
                warrior.OnAttackTrigger();
                Assert.Equal(90f, scene.Player.m_health, 3);
                scene.HitPlayer(warrior, 30f, true);
                Assert.Equal(70f, scene.Player.m_health, 3);
                Assert.False(warrior.IsStaggering());
                scene.Set("Blocking and Parry", "Global block armor multiplier", 2f);
                scene.HitPlayer(warrior, 30f, true);
                Assert.Equal(60f, scene.Player.m_health, 3);
                Block(scene.Player, false);
                Host.Step(1);
                Block(scene.Player, true);
                Host.Step(1);
                scene.HitPlayer(warrior, 30f, true);
                Assert.True(warrior.IsStaggering());

                // Once the stagger is over, a block 0.3 s old is too late for the game's window until the window is doubled.
                Block(scene.Player, false);
                Host.Step(80);
                Block(scene.Player, true);
                Host.Step(16);
                scene.HitPlayer(warrior, 30f, true);
                Assert.False(warrior.IsStaggering());
                scene.Set("Blocking and Parry", "Global parry window time multiplier", 2f);
                scene.HitPlayer(warrior, 30f, true);
                Assert.True(warrior.IsStaggering());

                Block(scene.Player, false);
                Host.Step(80);
                scene.Set("Shields - Medium Shields", "Can parry", false);
                Block(scene.Player, true);
                Host.Step(1);
                scene.HitPlayer(warrior, 30f, true);
                Assert.False(warrior.IsStaggering());
            }
        }

        private static void Block(Player player, bool block)
        {
            player.SetControls(Vector3.zero, false, false, false, false, block, block, false, false, false, false, false);
        }

        [Fact]
        public void ArmorClassesSetTheWornArmorsArmorAndMovementModifier()
        {
            // Armor classes, classified by the piece's movement penalty (heavy, medium, light). A worn chest
            // sits in its own slot, its armor cuts a Fallen Warrior's hit, and its class sets its armor and the
            // player's movement modifier.
            using (CombatScene scene = new CombatScene())
            {
                ItemDrop.ItemData chest = PluginHost.Item("ArmorChainChest");
                Humanoid warrior = scene.Creature();
                scene.Set("Armor", "Heavy armor movement modifier percent", -13f);
                float unarmored = scene.Player.GetEquipmentMovementModifier();
                scene.HitPlayer(warrior, 30f);
                Assert.Equal(70f, scene.Player.m_health, 3);
                scene.Player.EquipItem(chest);
                Assert.Same(chest, scene.Player.m_chestItem);
                Assert.Same(scene.Sword, scene.Player.GetCurrentWeapon());
                Assert.Equal(unarmored - 0.13f, scene.Player.GetEquipmentMovementModifier(), 3);
                scene.HitPlayer(warrior, 30f);
                Assert.Equal(60f, scene.Player.m_health, 3);
                scene.Set("Armor", "Heavy armor base armor multiplier", 1.25f);
                scene.HitPlayer(warrior, 30f);
                Assert.Equal(55f, scene.Player.m_health, 3);
                scene.Set("Armor", "Heavy armor base armor multiplier", 2f);
                Assert.Equal(40f, chest.GetArmor(), 3);
                scene.Set("Armor", "Medium armor base armor multiplier", 3f);
                // The start's chest (its data shared by all tests) gets its movement penalty back after.
                float movement = chest.m_shared.m_movementModifier;
                try
                {
                    chest.m_shared.m_movementModifier = -0.02f;
                    Assert.Equal(60f, chest.GetArmor(), 3);
                    chest.m_shared.m_movementModifier = 0f;
                    Assert.Equal(20f, chest.GetArmor(), 3);
                }
                finally
                {
                    chest.m_shared.m_movementModifier = movement;
                }
            }
        }

        [Fact]
        public void DamageTuningIsClampedAndFollowsTheMasterAndWeaponSwitches()
        {
            // The rules of attack tuning and damage: the global multiplier is clamped to 10; the per-weapon Damage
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
            // Player damage taken. Character.Damage sends the hit as RPC_Damage to the victim's owner (this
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
            // Flank damage. The attacker's side sends the flank bonus in the plug-in's hit message; the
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
    /// A stand-in enemy whose owner applies each hit at once, as the damage RPC would on the owner's game; it notes the
    /// hit's sneak bonus.
    /// </summary>
    public class CombatDummy : Humanoid
    {
        public float BackstabBonusAtHit;

        public override void Damage(HitData hit)
        {
            base.Damage(hit);
            BackstabBonusAtHit = hit.m_backstabBonus;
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
        private readonly float _health;
        private readonly Vector3 _position;
        private readonly ItemDrop.ItemData _meal = new ItemDrop.ItemData();

        internal CombatScene()
        {
            PluginHost.Start();
            Player = Host.Player;
            Sword = Player.GetCurrentWeapon();
            _swordDamage = Sword.m_shared.m_damages;
            _stamina = Player.m_stamina;
            _health = Player.m_health;
            _position = Player.transform.position;
            _animationState = Sword.m_shared.m_animationState;
            // The game's one-handed state, which the stand-in enum does not name (its first value is TwoHandedClub).
            Sword.m_shared.m_animationState = (ItemDrop.ItemData.AnimationState)(-1);
            Sword.m_shared.m_damages.m_slash = 10f;
            // A meal raises the player's max health and stamina to 100; the scene starts with both full and no stagger
            // built up (a hit outside a scene may leave stagger on the player).
            _meal.m_shared.m_food = 75f;
            _meal.m_shared.m_foodStamina = 50f;
            _meal.m_shared.m_foodBurnTime = 3000f;
            Player.EatFood(_meal);
            Player.m_stamina = Player.m_health = 100f;
            Player.m_staggerDamage = 0f;
        }

        internal Player Player { get; }

        internal ItemDrop.ItemData Sword { get; }

        internal void Set(string section, string key, object value)
        {
            ConfigEntryBase entry = PluginHost.Setting(section, key);
            _saved.Add(new KeyValuePair<ConfigEntryBase, object>(entry, entry.BoxedValue));
            entry.BoxedValue = value;
        }

        internal CombatDummy Enemy(float ahead = 1f)
        {
            CombatDummy enemy = new GameObject("Enemy").AddComponent<CombatDummy>();
            enemy.m_faction = Character.Faction.Undead;
            enemy.m_health = enemy.m_maxHealth = 1000f;
            enemy.m_collider = enemy.gameObject.AddComponent<CapsuleCollider>();
            enemy.transform.position = Player.transform.position + Vector3.forward * ahead;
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

        /// <summary>A Fallen Warrior from the game's prefab, 1 m ahead and facing the player.</summary>
        internal Humanoid Creature()
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("FallenWarrior"),
                Player.transform.position + Vector3.forward, Quaternion.LookRotation(Vector3.back));
            _spawned.Add(go);
            return go.GetComponent<Humanoid>();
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

        /// <summary>Waits a second, so the last swing has ended and the next one starts a fresh combo.</summary>
        internal void NextSwing()
        {
            Host.Step(51);
        }

        internal static object PluginEnum(string type, string value)
        {
            return Enum.Parse(typeof(ZendeTraPlugin).Assembly.GetType("ZendeTra." + type, true), value);
        }

        // A hit on the player as the game takes it: Damage sends it through the player's RPC_Damage.
        internal void HitPlayer(Character attacker, float slash, bool blockable = false)
        {
            HitData hit = Hit(attacker, slash);
            hit.m_blockable = blockable;
            Player.Damage(hit);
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
            // The controls let go; the frames below stop the run and the walk.
            Player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            Player.UnequipItem(Player.m_leftItem);
            Player.UnequipItem(Player.m_chestItem);
            // The player looks where it faces again, as the start has it.
            Player.m_lookDir = Player.transform.forward;
            // The input buffers emptied.
            Player.m_queuedAttackTimer = Player.m_queuedSecondAttackTimer = Player.m_queuedDodgeTimer = 0f;
            Sword.m_shared.m_damages = _swordDamage;
            Sword.m_shared.m_animationState = _animationState;
            Player.m_foods.RemoveAll(food => food.m_item == _meal);
            Player.m_stamina = _stamina;
            Player.m_health = _health;
            // A second, so that a jump lands and a hit's pause of the player's animator runs out, and then any stagger.
            Host.Step(50);
            PluginHost.WaitOutStagger(Player);
            // Back where the scene began, for a scene that moved the player.
            Player.transform.position = _position;
        }
    }
}
