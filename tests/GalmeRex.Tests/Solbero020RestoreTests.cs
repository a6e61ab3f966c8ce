/*
 * Starts the host against the 0.2.0 Solbero build in its own AppDomain and checks that a
 * resident's compacted data is copied back into stock fields exactly once. The test calls the
 * static Solbero020Start.Run in that domain through DoCallBack. Run records what it sees in a
 * string dictionary and stores it with SetData, and the test reads the dictionary back with
 * GetData before unloading the domain. Run sets up a Frithstone holding assignment data and a
 * resident with compacted status, morale and last-food values, lets a few frames run, then
 * overwrites the restored fields and runs many more frames to confirm they are left alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class Solbero020RestoreTests
    {
        [Fact]
        public void Solbero020StartRestoresResidentStockFieldsOnce()
        {
            string dir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(Solbero020RestoreTests).Assembly.CodeBase).LocalPath), "solbero-0.2.0.0");
            AppDomain domain = AppDomain.CreateDomain("solbero020", null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // DoCallBack takes a static method, so no instance has to cross the boundary. Only
                // the dictionary comes back, through domain data.
                domain.DoCallBack(Solbero020Start.Run);
                var seen = (Dictionary<string, string>)domain.GetData("seen");
                Assert.Equal("0.2.0.0", seen["solbero"]);
                // "False" means no method was patched by Harmony in that domain.
                Assert.Equal("False", seen["patched"]);
                Assert.Equal("$inn_doing_chopping", seen["inn_status"]);
                Assert.Equal("$inn_because_rested", seen["inn_morale_reasons"]);
                Assert.Equal("$item_honey", seen["inn_last_food"]);
                Assert.Equal(Solbero020Start.Markers, seen["inn_farmer_markers"]);
                Assert.Equal("1", seen["inn_farmer_markers_configured"]);
                // Later stock writes are not overwritten by the next scans.
                Assert.Equal("|0|$inn_doing_mining", seen["after"]);
                // Both restore messages must appear exactly once, even after the 50 extra frames.
                Assert.Equal("1", seen["assignment-log"]);
                Assert.Equal("1", seen["strings-log"]);
            }
            finally { AppDomain.Unload(domain); }
        }
    }

    /// <summary>Runs in the 0.2.0 AppDomain: the example's start, then one resident whose data
    /// GalmeRex 0.1.9 had compacted and moved to its Frithstone.</summary>
    internal static class Solbero020Start
    {
        internal const string Markers = "AgAAAAcAAAAAAAAAZAAAAAcAAAAAAAAAZQAAAA=="; // ZPackage{int 2, ZDOID(7,100), ZDOID(7,101)}

        internal static void Run()
        {
            var lines = new List<string>();
            ManualLogSource.LineWritten += (level, source, text) => lines.Add(text);
            var seen = new Dictionary<string, string>();
            // The host starts with a fresh temp path and no config written into it.
            Host.Start(Path.Combine(Path.GetTempPath(), "galmerex-020-" + Guid.NewGuid().ToString("N")));
            try
            {
                seen["solbero"] = typeof(SettlerController).Assembly.GetName().Version.ToString();
                seen["patched"] = HarmonyLib.Harmony.GetAllPatchedMethods().Any().ToString();
                // Honey is registered in ObjectDB so that the stored last-food hash has a matching
                // item, whose name "$item_honey" is expected back.
                var honey = new GameObject("Honey").AddComponent<ItemDrop>();
                honey.m_itemData.m_shared.m_name = "$item_honey";
                ObjectDB.instance.m_items.Add(honey.gameObject);
                // The stone and the resident share id 9001, and the stone's "isl_ra_res1" entry
                // goes with the resident's "res1".
                Frithstone stone = ResidentSetup.Stone(9001);
                ResidentSetup.Zdo(stone).Set("isl_ra_res1", new byte[] { 1, 3, 2, 1, 7, 0, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 101, 0, 0, 0, 0, 0, 0, 0 });
                ZDO zdo = ResidentSetup.Zdo(ResidentSetup.Resident("Ada", 9001, "res1"));
                zdo.Set("isl_status_id", 29);
                // Bit 1 of the morale mask is expected to come back as "$inn_because_rested".
                zdo.Set("isl_morale_mask", 1 << 1);
                zdo.Set("isl_last_food_hash", "$item_honey".GetStableHashCode());

                // Two frames are enough for the first restore pass.
                Host.RunFrames(2);
                foreach (string key in new[] { "inn_status", "inn_morale_reasons", "inn_last_food", "inn_farmer_markers" })
                    seen[key] = zdo.GetString(key, "<none>");
                seen["inn_farmer_markers_configured"] = zdo.GetInt("inn_farmer_markers_configured", -1).ToString();

                // These act as later stock writes. After 50 more frames they must still read "", 0
                // and "$inn_doing_mining".
                zdo.Set("inn_farmer_markers", "");
                zdo.Set("inn_farmer_markers_configured", false);
                zdo.Set("inn_status", "$inn_doing_mining");
                Host.RunFrames(50);
                seen["after"] = zdo.GetString("inn_farmer_markers") + "|" + zdo.GetInt("inn_farmer_markers_configured") + "|" + zdo.GetString("inn_status");
                seen["assignment-log"] = lines.Count(l => l.Contains("[020-RESTORE] Ada restored migrated assignment data into stock fields: farmer-assignments.")).ToString();
                seen["strings-log"] = lines.Count(l => l.Contains("[020-RESTORE] Ada copied migrated status, morale, last-food back")).ToString();
            }
            finally { Host.Stop(); }
            // The data is stored after finally, so Host.Stop has already run when the dictionary
            // is published.
            AppDomain.CurrentDomain.SetData("seen", seen);
        }
    }
}
