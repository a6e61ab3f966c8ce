/*
 * Checks how the plugin behaves against different Solbero assembly versions by starting the
 * example host in a separate AppDomain whose base directory decides which Solbero build gets
 * loaded. VersionProbe.Run creates that domain, builds a VersionProbe inside it and calls Start
 * across the boundary. Start gathers every log line plus a set of "key=value" observation lines,
 * and the tests match those strings. Each domain is unloaded in finally, so assemblies and Harmony
 * patches loaded for one version stay out of the others. One 0.1.9 run without Better Organisation
 * is computed lazily and shared by two tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GalmeRex.Example;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Starts the example host once more inside a new AppDomain whose base directory holds
    /// the Solbero stand-in built under another version (solbero-&lt;version&gt;/, made by the test
    /// project's BuildOtherSolberoVersions target), runs inDomain there after the start when given (a
    /// static method, as it crosses the AppDomain), and returns its log lines and what it saw.</summary>
    public sealed class VersionProbe : MarshalByRefObject
    {
        public static string[] Run(string solberoVersion, string config, bool withBetterOrganisation = true, Action inDomain = null)
        {
            // CodeBase is a URI, so it is turned into a local path before the directory is taken.
            string bin = Path.GetDirectoryName(new Uri(typeof(VersionProbe).Assembly.CodeBase).LocalPath);
            string dir = solberoVersion == null ? bin : Path.Combine(bin, "solbero-" + solberoVersion);
            AppDomain domain = AppDomain.CreateDomain("Solbero " + (solberoVersion ?? "0.1.9.0"), null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // Because VersionProbe derives from MarshalByRefObject, the unwrapped object is a
                // proxy, and Start executes inside the new domain. Only its string array comes
                // back.
                VersionProbe probe = (VersionProbe)domain.CreateInstanceAndUnwrap(typeof(VersionProbe).Assembly.FullName, typeof(VersionProbe).FullName);
                return probe.Start(config, withBetterOrganisation, inDomain);
            }
            finally { AppDomain.Unload(domain); }
        }

        public string[] Start(string config, bool withBetterOrganisation, Action inDomain)
        {
            List<string> lines = new List<string>();
            // The handler is attached before Host.Start so startup messages are captured. The
            // "[level:source] text" shape is what the tests match with StartsWith("[Error") or
            // StartsWith("[Warning").
            ManualLogSource.LineWritten += (level, source, text) => lines.Add("[" + level + ":" + source + "] " + text);
            // A fresh temp directory for each run means the host reads only the config text passed
            // in. An empty string writes a file with no settings.
            string configDir = Path.Combine(Path.GetTempPath(), "galmerex-version-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(configDir);
            File.WriteAllText(Path.Combine(configDir, Plugin.Guid + ".cfg"), config);
            Host.Start(configDir, withBetterOrganisation);
            // The callback runs after startup but before the probe objects below exist.
            inDomain?.Invoke();
            // A resident whose status was compacted to id 29 by GalmeRex on 0.1.9.
            GameObject settler = new GameObject("Solbero_Settler(Clone)");
            ZDO zdo = settler.AddComponent<ZNetView>().GetZDO();
            settler.AddComponent<SettlerController>();
            zdo.Set("isl_status_id", 29);
            // A chest whose Solbero sorting fields an older GalmeRex mirrored away.
            GameObject chest = new GameObject("chest");
            ZDO chestZdo = chest.AddComponent<ZNetView>().GetZDO();
            chest.AddComponent<Container>();
            chestZdo.Set("pho_bo_inn_mirror", true);
            chestZdo.Set("pho_bo_inn_b_cfg", true);
            chestZdo.Set("pho_bo_inn_b_items", "$item_wood");
            // Thirty frames give the plugin's per-frame work time to act on the settler and chest
            // created above before their fields are read.
            Host.RunFrames(30);
            lines.Add("solbero=" + typeof(SettlerController).Assembly.GetName().Version);
            lines.Add("enabled=" + Host.GalmeRex.enabled);
            // A count of 0 means Harmony patched nothing in this domain.
            lines.Add("patched=" + Harmony.GetAllPatchedMethods().Count());
            // With nothing restored, this reads "inn_status= restored=0". The 0.2.0 run expects
            // the compacted id 29 to come back as "$inn_doing_chopping" with marker 7.
            lines.Add("inn_status=" + zdo.GetString("inn_status") + " restored=" + zdo.GetInt("isl_020_strings_restored_v1"));
            lines.Add("chest-restored=" + chestZdo.GetBool("inn_sort_configured") + " " + chestZdo.GetString("inn_sort_items"));
            lines.Add("bo-loaded=" + AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "ChestCategories"));
            lines.Add("bo-setting=" + File.ReadAllText(Path.Combine(configDir, Plugin.Guid + ".cfg")).Contains("IntegrateWithSolbero"));
            // Counts the ChestSortRules methods that carry Harmony patch info. The run without
            // Better Organisation expects 0.
            lines.Add("chest-rules-patched=" + typeof(ChestSortRules).GetMethods().Count(m => Harmony.GetPatchInfo(m) != null));
            // Mirrored just before the end: only the shutdown can restore it.
            chestZdo.Set("inn_sort_configured", false);
            chestZdo.Set("pho_bo_inn_mirror", true);
            // Stopping the host comes before the next read, so that read shows whether shutdown
            // restored the field that was reset just above.
            Host.Stop();
            lines.Add("restored-at-shutdown=" + chestZdo.GetBool("inn_sort_configured"));
            return lines.ToArray();
        }
    }

    /// <summary>
    /// All tests in the "Host" collection run one at a time against the shared host, so changes to
    /// its state are put back before each test ends.
    /// </summary>
    [Collection("Host")]
    public class PluginVersionTests
    {
        /// <summary>
        /// Turns diagnostics on with a 2-second summary interval. The 0.3.0 and 0.2.0 tests then
        /// check that no "[SUMMARY]" line appears.
        /// </summary>
        private const string Diagnostics = "[Diagnostics]\nEnabled = true\nSummarySeconds = 2\n";

        [Fact]
        public void OtherSolberoVersionGetsNoPatchesAndDisablesThePlugin()
        {
            string[] log = VersionProbe.Run("0.3.0.0", Diagnostics);
            Assert.Contains("solbero=0.3.0.0", log);
            Assert.Contains(log, l => l.StartsWith("[Error") && l.Contains("[COMPAT] GalmeRex r158 patches Solbero 0.1.9.x only. Loaded Solbero assembly version=0.3.0.0."));
            Assert.Contains("enabled=False", log);
            Assert.Contains("patched=0", log);
            Assert.Contains("inn_status= restored=0", log);
            Assert.Contains("chest-restored=False ", log);
            Assert.DoesNotContain(log, l => l.Contains("[SUMMARY]"));
        }

        [Fact]
        public void Solbero020RunsOnlyTheRestoreTicksWithoutPatches()
        {
            // With 0.2.0 the plugin stays enabled but patches nothing. The resident's status and
            // the chest's mirrored sorting fields are still expected to be restored.
            string[] log = VersionProbe.Run("0.2.0.0", Diagnostics);
            Assert.Contains("solbero=0.2.0.0", log);
            Assert.Contains(log, l => l.Contains("[020-RESTORE] Solbero 0.2.0.x detected (assembly 0.2.0.0)."));
            Assert.Contains("enabled=True", log);
            Assert.Contains("patched=0", log);
            Assert.Contains("inn_status=$inn_doing_chopping restored=7", log);
            Assert.Contains("chest-restored=True $item_wood", log);
            Assert.DoesNotContain(log, l => l.Contains("[SUMMARY]"));
        }

        // One 0.1.9 start in its own AppDomain, with the rollback setting on and without Better
        // Organisation, serves the two tests below.
        private static readonly Lazy<string[]> Rollback019WithoutBetterOrganisation =
            new Lazy<string[]>(() => VersionProbe.Run(null, "[Compatibility]\nRestoreSolbero019Data = true\n", false));

        [Fact]
        public void WithoutBetterOrganisationSolberosOwnChestRulesStayUnpatched()
        {
            string[] log = Rollback019WithoutBetterOrganisation.Value;
            Assert.Contains("bo-loaded=False", log);
            Assert.Contains("bo-setting=False", log);
            Assert.Contains("chest-rules-patched=0", log);
            // The rollback setting restores mirrored chest sorting fields without Better Organisation.
            Assert.Contains("chest-restored=True $item_wood", log);
            Assert.Contains(log, l => l.Contains("[COMPAT] Solbero 0.1.9.x contract confirmed"));
        }

        [Fact]
        public void BetterOrganisationRestoresMirroredChestSortingAtShutdown()
        {
            // From its own copy of the output (solbero-0.1.9.0/), apart from the start without it.
            string[] log = VersionProbe.Run("0.1.9.0", "");
            Assert.Contains("bo-loaded=True", log);
            Assert.Contains("restored-at-shutdown=True", log);
            // The shared run without Better Organisation leaves the field false after shutdown, so
            // only this run's shutdown restores it.
            Assert.Contains("restored-at-shutdown=False", Rollback019WithoutBetterOrganisation.Value);
        }

        [Fact]
        public void Solbero019RollbackSettingWarnsAtStart()
        {
            string[] log = Rollback019WithoutBetterOrganisation.Value;
            Assert.Contains(log, l => l.Contains("[COMPAT] Solbero 0.1.9.x contract confirmed (assembly 0.1.9.0)"));
            // The rollback setting has to produce a Warning-level line at start, and the plugin
            // stays enabled.
            Assert.Contains(log, l => l.StartsWith("[Warning") && l.Contains("[019-RESTORE] Manual rollback mode is ENABLED."));
            Assert.Contains("enabled=True", log);
        }
    }
}
