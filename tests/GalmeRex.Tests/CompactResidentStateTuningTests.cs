/*
 * Tests how resident text fields are kept in a ZDO as compact ints and read back as strings.
 * `ResidentSetup` creates residents with owner and home (and optionally identity) keys, plus
 * Frithstones with an owner. `Raw` and `HasRaw` write and probe `ZDOExtraData`'s tables directly
 * by stable hash, bypassing `ZDO.Set`. That lets a test plant legacy data and see what is
 * physically stored. The tests cover three cases: writes through `Set` turning into `isl_` ints,
 * `RunOwnerTick` migrating legacy strings once per session, and the restore setting copying values
 * back into the old fields.
 */
using System.Collections.Generic;
using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Residents and Frithstones as Solbero makes them, for the resident-data tests.</summary>
    internal static class ResidentSetup
    {
        internal static SettlerController Resident(string name, long owner, string identity = null)
        {
            var go = new GameObject(name);
            go.AddComponent<ZNetView>();
            var controller = go.AddComponent<SettlerController>();
            ZDO zdo = Zdo(controller);
            zdo.Set("inn_owner", owner);
            zdo.Set("inn_home", Vector3.zero);
            if (identity != null) zdo.Set("inn_identity", identity);
            return controller;
        }

        internal static Frithstone Stone(long owner)
        {
            var go = new GameObject("Frithstone");
            go.AddComponent<ZNetView>();
            var stone = go.AddComponent<Frithstone>();
            stone.OwnerId = owner;
            return stone;
        }

        internal static ZDO Zdo(Component c) { return c.GetComponent<ZNetView>().GetZDO(); }

        /// <summary>Puts a value straight into the ZDO's tables, as data saved before GalmeRex.</summary>
        internal static void Raw<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDO zdo, string key, T value)
        {
            // The inner dictionary for a ZDO is created on first use; a later call with the same
            // key overwrites the value.
            if (!table.TryGetValue(zdo.m_uid, out var by)) table[zdo.m_uid] = by = new Dictionary<int, T>();
            by[key.GetStableHashCode()] = value;
        }

        internal static bool HasRaw<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDO zdo, string key)
        {
            return table.TryGetValue(zdo.m_uid, out var by) && by.ContainsKey(key.GetStableHashCode());
        }

        internal static void Destroy(params Component[] parts)
        {
            foreach (Component c in parts) if (c != null) Object.Destroy(c.gameObject);
        }
    }

    [Collection("Host")]
    public class CompactResidentStateTuningTests
    {
        [Fact]
        public void ResidentStringsAreStoredAsCompactIntsAndReadBack()
        {
            SettlerController ada = ResidentSetup.Resident("Ada", 7001);
            try
            {
                ZDO zdo = ResidentSetup.Zdo(ada);
                // Four entries: two known reasons, one of them repeated, and one free-text reason
                // that no table covers.
                const string morale = "$inn_because_rested|$inn_reason_meal_interrupted|$inn_reason_meal_interrupted|Sang";
                zdo.Set("inn_status", "$inn_doing_chopping");
                zdo.Set("inn_morale_reasons", morale);
                zdo.Set("inn_last_food", "$item_honey");

                // The mask holds three bits for the four entries, and the free text goes into a
                // separate string with an `x:` prefix.
                Assert.Equal(29, zdo.GetInt("isl_status_id"));
                Assert.Equal((1 << 1) | (1 << 7) | (1 << 30), zdo.GetInt("isl_morale_mask"));
                // Checking the raw table first makes a missing key yield null rather than whatever
                // `GetString` returns by default.
                Assert.Equal("x:Sang", ResidentSetup.HasRaw(ZDOExtraData.s_strings, zdo, "isl_morale_x") ? zdo.GetString("isl_morale_x") : null);
                Assert.Equal("$item_honey".GetStableHashCode(), zdo.GetInt("isl_last_food_hash"));
                // None of the original keys may remain as a stored string once their values are
                // compact.
                foreach (string key in new[] { "inn_status", "inn_morale_reasons", "inn_last_food" })
                    Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_strings, zdo, key), key);

                // Reading through the normal getters rebuilds the full text, including the
                // repeated reason and its order.
                Assert.Equal("$inn_doing_chopping", zdo.GetString("inn_status"));
                Assert.Equal(morale, zdo.GetString("inn_morale_reasons"));
                Assert.Equal("$item_honey", zdo.GetString("inn_last_food"));

                // A null write clears the status like an empty one.
                zdo.Set("inn_status", (string)null);
                // `int.MinValue` as the default tells "no entry" apart from a stored 0, so this
                // proves a 0 was written.
                Assert.Equal(0, zdo.GetInt("isl_status_id", int.MinValue));
                Assert.Equal("", zdo.GetString("inn_status"));
            }
            finally { ResidentSetup.Destroy(ada); }
        }

        [Fact]
        public void OwnerTickMigratesLegacyStringsOnceAndRefusesLossyOnes()
        {
            SettlerController bo = ResidentSetup.Resident("Bo", 7002);
            try
            {
                ZDO zdo = ResidentSetup.Zdo(bo);
                // Planted through `Raw`, as data saved before the compact form existed.
                ResidentSetup.Raw(ZDOExtraData.s_strings, zdo, "inn_status", "Custom thing");
                // A repeated ordinary reason cannot be kept by the mask, so it stays a string.
                ResidentSetup.Raw(ZDOExtraData.s_strings, zdo, "inn_morale_reasons", "$inn_because_rested|$inn_because_rested");

                bo.RunOwnerTick();

                // -1 marks a status the table does not know. The text still reads back even though
                // the raw `inn_status` entry is gone.
                Assert.Equal(-1, zdo.GetInt("isl_status_id"));
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_strings, zdo, "inn_status"));
                Assert.Equal("Custom thing", zdo.GetString("inn_status"));
                // `int.MinValue` here means no mask was written. The duplicated reason cannot
                // round-trip through bits, so the morale string is left as it was and a refusal is
                // logged.
                Assert.Equal(int.MinValue, zdo.GetInt("isl_morale_mask"));
                Assert.Equal("$inn_because_rested|$inn_because_rested", zdo.GetString("inn_morale_reasons"));
                Assert.True(HostFixture.Logged("Refused morale A->B migration"));

                // Once per session: a legacy string seen again is left alone.
                ResidentSetup.Raw(ZDOExtraData.s_strings, zdo, "inn_status", "$inn_doing_mining");
                bo.RunOwnerTick();
                Assert.True(ResidentSetup.HasRaw(ZDOExtraData.s_strings, zdo, "inn_status"));
            }
            finally { ResidentSetup.Destroy(bo); }
        }

        [Fact]
        public void Restore019OwnerTickCopiesCompactStringsAndStoneAssignmentsBack()
        {
            const string markers = "AQAAAAcAAAAAAAAAZAAAAA=="; // ZPackage{int 1, ZDOID(7,100)}
            // The stone shares owner 7003 with the resident created next.
            Frithstone stone = ResidentSetup.Stone(7003);
            SettlerController cy = ResidentSetup.Resident("Cy", 7003, "res-cy");
            try
            {
                ZDO zdo = ResidentSetup.Zdo(cy);
                zdo.Set("inn_status", "$inn_doing_chopping");
                zdo.Set("inn_farmer_markers", markers);
                zdo.Set("inn_farmer_markers_configured", true);
                // Without the restore setting, the owner tick removes the raw marker string and
                // the raw configured flag.
                cy.RunOwnerTick();
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_strings, zdo, "inn_farmer_markers"));
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_ints, zdo, "inn_farmer_markers_configured"));

                // Bound with default false and switched off again in `finally`, since the setting
                // is shared state.
                var restore = Host.GalmeRex.Config.Bind("Compatibility", "RestoreSolbero019Data", false);
                restore.Value = true;
                try
                {
                    // With restore on, the tick writes status and markers back into the raw string
                    // table and the flag as int 1. The compact status id 29 is kept alongside
                    // them.
                    cy.RunOwnerTick();
                    Assert.Equal("$inn_doing_chopping", RawString(zdo, "inn_status"));
                    Assert.Equal(markers, RawString(zdo, "inn_farmer_markers"));
                    Assert.Equal(1, zdo.GetInt("inn_farmer_markers_configured", int.MinValue));
                    Assert.Equal(29, zdo.GetInt("isl_status_id"));
                    Assert.True(HostFixture.Logged("[019-RESTORE] Cy restored stock resident fields: status farmer-assignments"));
                    // Stock writes stay in the stock field while rolling back.
                    zdo.Set("inn_status", "$inn_doing_mining");
                    Assert.Equal("$inn_doing_mining", RawString(zdo, "inn_status"));
                }
                finally { restore.Value = false; }
            }
            finally { ResidentSetup.Destroy(cy, stone); }
        }

        private static string RawString(ZDO zdo, string key)
        {
            // The dictionary indexers throw `KeyNotFoundException` when the ZDO or key has no raw
            // string.
            return ZDOExtraData.s_strings[zdo.m_uid][key.GetStableHashCode()];
        }
    }
}
