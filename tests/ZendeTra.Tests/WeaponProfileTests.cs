/*
 * Tests that drive the plugin's weapon YAML console commands against real files in the weapon
 * profile folder. They check the results on ObjectDB prefabs, in command output and in the plugin
 * log. Each test that changes files runs inside KeepingYamlFolder, which snapshots the folder's
 * bytes, restores them afterwards and reloads, so no test leaves profiles behind for the next one.
 * Profile builds a schema-5 header around a YAML body. Prefab returns the live ItemData that
 * reloads write into. Bundled reads the embedded defaults so installed files can be compared byte
 * for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ZendeTra.Tests
{
    /// <summary>Weapon YAML profiles at run time and the YAML console tools.</summary>
    public class WeaponProfileTests
    {
        /// <summary>
        /// Recomputed on every access from the host's config directory.
        /// </summary>
        private static string Folder => Path.Combine(PluginHost.ConfigDirectory, "ZendeTra", "YAML", "Weapons");

        /// <summary>
        /// Returns the ItemData held on the prefab's ItemDrop component; tests keep this reference
        /// across reloads and see the values the plugin writes onto it.
        /// </summary>
        private static ItemDrop.ItemData Prefab(string name) =>
            ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

        /// <summary>
        /// Builds a header of schemaVersion 5, the quoted prefab and enabled true, then the body
        /// lines joined by newlines plus a final newline. A test wanting a disabled profile
        /// replaces the "enabled: true" text afterwards.
        /// </summary>
        private static string Profile(string prefab, params string[] body) =>
            "schemaVersion: 5\nprefab: \"" + prefab + "\"\nenabled: true\n" + string.Join("\n", body) + "\n";

        /// <summary>
        /// Creates the file or replaces its whole contents.
        /// </summary>
        private static void Write(string fileName, string text) => File.WriteAllText(Path.Combine(Folder, fileName), text);

        /// <summary>
        /// Joining the output lets Assert.Contains search for a substring across all lines instead
        /// of matching one whole line.
        /// </summary>
        private static string Joined(string[] lines) => string.Join("\n", lines);

        /// <summary>Runs the body, then puts the YAML folder back as it was and reloads it.</summary>
        private static void KeepingYamlFolder(Action body)
        {
            // Starting first installs the bundled defaults and ensures the folder exists, so the
            // snapshot includes them.
            PluginHost.Start();
            // Snapshot keyed by full path; Directory.GetFiles lists only files at the top level of
            // the folder.
            Dictionary<string, byte[]> before = Directory.GetFiles(Folder).ToDictionary(path => path, File.ReadAllBytes);
            try
            {
                body();
            }
            finally
            {
                // Files the body added are deleted first; the rewrite below then restores every
                // snapshot file, including ones the body deleted or edited.
                foreach (string path in Directory.GetFiles(Folder).Where(path => !before.ContainsKey(path)))
                    File.Delete(path);
                foreach (KeyValuePair<string, byte[]> file in before)
                    File.WriteAllBytes(file.Key, file.Value);
                // Reloading makes the plugin's profiles and the prefab values match the restored
                // files again.
                PluginHost.Run("gco_yaml_reload");
            }
        }

        [Fact]
        public void StartupInstallsTheBundledBatchesAndTheValidatorAcceptsThem()
        {
            PluginHost.Start();

            // Each marker file records that one bundled batch was installed.
            Assert.DoesNotContain(PluginHost.Log, line => line.Contains("Bundled weapon YAML could not be installed"));
            foreach (string marker in new[] { "defaults-installed-v1.txt", "defaults-installed-swordgold-v1.txt", "defaults-installed-atgeir-v1.txt" })
                Assert.True(File.Exists(Path.Combine(Folder, marker)), marker);
            string[] validate = PluginHost.Run("gco_yaml_validate");
            Assert.Contains("OK AtgeirBronze", validate);
            Assert.Contains("OK SwordGold", validate);
            Assert.Contains("OK SwordIron", validate);
            // The summary line must report zero invalid profiles.
            Assert.Contains(validate, line => line.EndsWith(" 0 invalid."));
        }

        // A profile file, reloaded, writes its native values onto the ObjectDB prefab and overlays its GCO
        // settings on reads for that weapon only; taking the profile away puts the native values back.
        [Fact]
        public void ReloadedProfileWritesNativeFieldsAndOverlaysSettingsForItsWeaponOnly()
        {
            KeepingYamlFolder(() =>
            {
                ItemDrop.ItemData gold = Prefab("SwordGold");
                // Native values are captured before the profile exists, so removing it later can
                // be checked against them.
                float force = gold.m_shared.m_attackForce;
                float stamina = gold.m_shared.m_attack.m_attackStamina;
                Write("SwordGold.yml", Profile("SwordGold",
                    "gco:",
                    "  \"One-Handed Swords - Resources\":",
                    "    \"Durability multiplier\": 2",
                    "native:",
                    "  shared:",
                    "    m_attackForce: 77",
                    "  primary:",
                    "    m_attackStamina: 12.5"));

                // Three profiles: the bundled AtgeirBronze and SwordIron plus this SwordGold file,
                // which replaced the bundled one.
                Assert.Contains(PluginHost.Run("gco_yaml_reload"), line => line.StartsWith("Reloaded 3 local GCO YAML weapon profile(s)."));
                Assert.Equal(77f, gold.m_shared.m_attackForce);
                Assert.Equal(12.5f, gold.m_shared.m_attack.m_attackStamina);
                // A durability multiplier of 2 doubles GetMaxDurability at quality 1 while
                // m_maxDurability itself is unchanged; SwordIron, with no such setting, reads its
                // plain value.
                Assert.Equal(2f * gold.m_shared.m_maxDurability, gold.GetMaxDurability(1));
                Assert.Equal(Prefab("SwordIron").m_shared.m_maxDurability, Prefab("SwordIron").GetMaxDurability(1));
                // Diagnose reports the requested value 2, the base 1 and the value actually read
                // for this weapon, 2, and marks them as matching.
                Assert.Contains("gco One-Handed Swords - Resources/Durability multiplier: requested=2, base=1, scopedRead=2; MATCH.", PluginHost.Run("gco_yaml_diagnose SwordGold"));

                // With the file gone, the reload must put back both native values and the unscaled
                // durability.
                File.Delete(Path.Combine(Folder, "SwordGold.yml"));
                PluginHost.Run("gco_yaml_reload");
                Assert.Equal(force, gold.m_shared.m_attackForce);
                Assert.Equal(stamina, gold.m_shared.m_attack.m_attackStamina);
                Assert.Equal(gold.m_shared.m_maxDurability, gold.GetMaxDurability(1));
            });
        }

        // The generator writes a profile for a weapon without one, which the reload picks up and the
        // validator accepts; it never overwrites a weapon's existing profile.
        [Fact]
        public void GeneratorWritesAValidProfileAndNeverOverwritesOne()
        {
            KeepingYamlFolder(() =>
            {
                // SwordGold is removed and reloaded so the generator has a weapon with no profile.
                string path = Path.Combine(Folder, "SwordGold.yml");
                File.Delete(path);
                PluginHost.Run("gco_yaml_reload");

                Assert.Contains(PluginHost.Run("gco_yaml_generate SwordGold"), line =>
                    line == "Generated compact GCO YAML weapon config: " + path + " (OneHandedSword, auto-detected)");
                string written = File.ReadAllText(path);
                Assert.Contains("prefab: \"SwordGold\"", written);
                // With no category given, the generator writes a null override and notes the
                // category it detected.
                Assert.Contains("categoryOverride: null # auto-detected: OneHandedSword", written);
                // The generator queues a reload, due 200 ms later, that a frame then runs.
                System.Threading.Thread.Sleep(300);
                Host.Step(1);
                // SwordGold appears in the list only after the queued reload has run on that
                // frame.
                Assert.Contains("  SwordGold: enabled=True, categoryOverride=null, primaryChain=False/0, secondaryChain=False/0", PluginHost.Run("gco_yaml_list"));
                Assert.Contains("OK SwordGold", PluginHost.Run("gco_yaml_validate SwordGold"));

                // Even with an explicit category, the generator leaves the existing file
                // untouched, and the file's text is still identical.
                Assert.Contains(PluginHost.Run("gco_yaml_generate SwordGold Club"), line => line.Contains("SwordGold.yml already holds the profile for SwordGold; it was not overwritten."));
                Assert.Equal(written, File.ReadAllText(path));
                // An unknown prefab yields a failure message instead of a file.
                Assert.Contains(PluginHost.Run("gco_yaml_generate NoSuchSword"), line => line.StartsWith("Could not generate YAML weapon config: "));
            });
        }

        // The installer previews without writing; confirm creates a missing default and overwrites an
        // edited one, keeping the edited text as .bak; a default already current is left alone.
        [Fact]
        public void InstallDefaultsPreviewsThenCreatesAndOverwritesKeepingABackup()
        {
            KeepingYamlFolder(() =>
            {
                string iron = Path.Combine(Folder, "SwordIron.yml");
                string atgeir = Path.Combine(Folder, "AtgeirBronze.yml");
                string gold = Path.Combine(Folder, "SwordGold.yml");
                // Setup: SwordIron's default is missing, AtgeirBronze's is edited, and SwordGold's
                // stays current with its write time recorded.
                File.Delete(iron);
                string edited = Profile("AtgeirBronze", "native:", "  shared:", "    m_attackForce: 5");
                File.WriteAllText(atgeir, edited);
                DateTime goldWritten = File.GetLastWriteTimeUtc(gold);

                // Without "confirm", the command only lists the two files it would change.
                string preview = Joined(PluginHost.Run("gco_yaml_installdefaults"));
                Assert.Contains("SwordIron", preview);
                Assert.Contains("AtgeirBronze", preview);
                Assert.False(File.Exists(iron));
                Assert.Equal(edited, File.ReadAllText(atgeir));

                // With "confirm", the missing default is created and the edited one is overwritten
                // from the embedded resources.
                PluginHost.Run("gco_yaml_installdefaults confirm");
                Assert.Equal(Bundled("SwordIron"), File.ReadAllBytes(iron));
                Assert.Equal(Bundled("AtgeirBronze"), File.ReadAllBytes(atgeir));
                Assert.Equal(edited, File.ReadAllText(atgeir + ".bak"));
                // An unchanged write time shows that the default which was already current was not
                // rewritten.
                Assert.Equal(goldWritten, File.GetLastWriteTimeUtc(gold));
                // The .bak copy does not add a fourth entry to the validation count.
                Assert.Contains(PluginHost.Run("gco_yaml_validate"), line => line == "Weapon Profile validation complete: 3 valid, 0 invalid.");
            });
        }

        // A file the parser or validator refuses is skipped with a message and leaves the other
        // profiles and the weapon's native values alone.
        [Fact]
        public void RefusedFilesAreSkippedWithTheirReason()
        {
            KeepingYamlFolder(() =>
            {
                float force = Prefab("SwordGold").m_shared.m_attackForce;
                Write("Broken.yml", "schemaVersion: 5\nprefab \"SwordIron\"\n");
                // Both values are non-numeric; the skip message names the native error and then,
                // after "; ", the gco one.
                Write("SwordGold.yml", Profile("SwordGold",
                    "gco:",
                    "  \"One-Handed Swords - Resources\":",
                    "    \"Durability multiplier\": lots",
                    "native:",
                    "  shared:",
                    "    m_attackForce: strong"));
                // The header's enabled value is neither true nor false.
                Write("BadHeader.yml", "schemaVersion: 5\nprefab: \"AtgeirBronze\"\nenabled: maybe\n");
                // The file parses, but its prefab is not in ObjectDB.
                Write("Unknown.yml", Profile("NoSuchSword"));

                // Only the bundled AtgeirBronze and SwordIron profiles load; all four written
                // files are skipped.
                Assert.Contains(PluginHost.Run("gco_yaml_reload"), line => line.StartsWith("Reloaded 2 local GCO YAML weapon profile(s); skipped 4 file(s)"));
                string list = Joined(PluginHost.Run("gco_yaml_list"));
                Assert.Contains("SKIPPED Broken.yml: line 2: expected 'key: value'", list);
                Assert.Contains("SKIPPED SwordGold.yml: native.shared.m_attackForce: ", list);
                Assert.Contains("; gco.One-Handed Swords - Resources / Durability multiplier: ", list);
                Assert.Contains("SKIPPED BadHeader.yml: enabled: invalid value 'maybe'", list);
                Assert.Contains("SKIPPED Unknown.yml: prefab is not registered in ObjectDB", list);
                Assert.Contains(PluginHost.Log, line => line.Contains("Weapon YAML file 'Broken.yml' skipped: line 2: expected 'key: value'"));
                // The refused SwordGold profile must leave the prefab's native value as it was.
                Assert.Equal(force, Prefab("SwordGold").m_shared.m_attackForce);
                // SwordIron's own profile still loads even though Broken.yml names that prefab.
                Assert.Contains("  SwordIron: enabled=True, categoryOverride=null, primaryChain=False/0, secondaryChain=False/0", list);
            });
        }

        // Of two files for one weapon, the one named after the prefab wins over an earlier name; a
        // disabled profile writes nothing.
        [Fact]
        public void TwoFilesForOneWeaponAndDisabledProfiles()
        {
            KeepingYamlFolder(() =>
            {
                ItemDrop.ItemData gold = Prefab("SwordGold");
                float force = gold.m_shared.m_attackForce;
                Write("SwordGold.yml", Profile("SwordGold", "native:", "  shared:", "    m_attackForce: 41"));
                // AaGoldCopy.yml sorts before SwordGold.yml, yet the file named after the prefab
                // wins, giving 41 rather than 42.
                Write("AaGoldCopy.yml", Profile("SwordGold", "native:", "  shared:", "    m_attackForce: 42"));

                Assert.Contains(PluginHost.Run("gco_yaml_reload"), line => line.Contains("skipped 1 file(s)"));
                Assert.Equal(41f, gold.m_shared.m_attackForce);
                Assert.Contains("  SKIPPED AaGoldCopy.yml: also holds SwordGold; GCO loads SwordGold.yml and skips this file", PluginHost.Run("gco_yaml_list"));

                File.Delete(Path.Combine(Folder, "AaGoldCopy.yml"));
                // A disabled profile writes nothing, so the reload restores the captured native
                // value instead of applying 43.
                Write("SwordGold.yml", Profile("SwordGold", "native:", "  shared:", "    m_attackForce: 43").Replace("enabled: true", "enabled: false"));
                PluginHost.Run("gco_yaml_reload");
                Assert.Equal(force, gold.m_shared.m_attackForce);
            });
        }

        // A client joined to a host uses the host's profiles, not its own files, until it leaves.
        [Fact]
        public void AJoinedClientUsesTheHostsProfilesOverItsOwnFiles()
        {
            KeepingYamlFolder(() =>
            {
                ItemDrop.ItemData gold = Prefab("SwordGold");
                // The host's profile holds 55 when the guest connects.
                Write("SwordGold.yml", Profile("SwordGold", "native:", "  shared:", "    m_attackForce: 55"));
                PluginHost.Run("gco_yaml_reload");
                // A client joins while the host's profile holds 55.
                ISocket connection = PluginHost.HostAGuest();
                // The host's local file then changes to 66, which applies locally.
                Write("SwordGold.yml", Profile("SwordGold", "native:", "  shared:", "    m_attackForce: 66"));
                PluginHost.Run("gco_yaml_reload");
                Assert.Equal(66f, gold.m_shared.m_attackForce);

                // Clearing the server flag makes this game act as the client for the incoming
                // connection.
                ZNet.m_isServer = false;
                try
                {
                    // This game, now that client, reads what the host sent on its connection.
                    ZNet.instance.OnNewConnection(new ZNetPeer(connection, true));
                    // Two frames let the synced profiles arrive and be applied, replacing the
                    // local 66 with the host's 55.
                    Host.Step(2);
                    Assert.Equal(55f, gold.m_shared.m_attackForce);
                    // A local reload while joined reports that host-synced profiles remain
                    // authoritative and leaves the value at 55.
                    Assert.Contains(PluginHost.Run("gco_yaml_reload"), line => line.Contains("Host-synced profiles remain authoritative until disconnect."));
                    Assert.Equal(55f, gold.m_shared.m_attackForce);
                    Assert.Contains(PluginHost.Run("gco_yaml_list"), line => line.Contains("source=host sync"));
                }
                finally
                {
                    // Leaving: the client logs out, and this game hosts again.
                    PluginHost.LogOutAndHostAgain();
                }
                // Once the game hosts again, the local file's 66 applies once more.
                Assert.Equal(66f, gold.m_shared.m_attackForce);
            });
        }

        /// <summary>
        /// Loads the embedded default for a prefab, named from the namespace prefix, the prefab and
        /// ".yml", and copies it into memory as bytes for comparison.
        /// </summary>
        private static byte[] Bundled(string prefab)
        {
            using Stream stream = typeof(ZendeTraPlugin).Assembly.GetManifestResourceStream("ZendeTra.DefaultWeaponProfiles." + prefab + ".yml");
            using MemoryStream memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
