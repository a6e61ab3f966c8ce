/*
 * Checks that a resident's work assignments end up on the frith stone as one byte record under
 * "isl_ra_" plus the resident id. If the local peer owns the stone, an owner tick moves raw keys
 * off the resident. Reads through the resident's ZDO still return the moved values afterwards. If
 * another peer owns the stone, the tick sends a '|'-separated RPC instead, and only the owner
 * applies payloads that parse. Setting the configured flag mirrors it onto the stone, and
 * vanishing removes the record. A farmer cleared over RPC stays cleared.
 */
using System;
using System.Linq;
using Solbero;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class FrithResidentAssignmentTuningTests
    {
        /// <summary>
        /// Serves both as the raw value seeded onto a resident and as the value the resident must
        /// read back once it lives on the stone.
        /// </summary>
        private const string TwoMarkers = "AgAAAAcAAAAAAAAAZAAAAAcAAAAAAAAAZQAAAA=="; // ZPackage{int 2, ZDOID(7,100), ZDOID(7,101)}
        /// <summary>
        /// Sent unchanged as the last field of the RPC payload, so the test also checks that the
        /// route text crosses the network untouched.
        /// </summary>
        private const string GuardRoute = "AQAAAAEAAAAAAIA/AAAAQAAAQEATU29sYmVyb19QYXRyb2xQb2ludGMAAAAAAAAA"; // {1, 1, (1,2,3), patrol point, 99}
        /// <summary>
        /// The same name is used to filter the stone's sent-RPC log and to invoke the handler
        /// locally.
        /// </summary>
        private const string Rpc = "isl_FrithResidentAssign";

        [Fact]
        public void OwnerTickMovesAssignmentsOntoTheStoneAsOneCompactRecord()
        {
            // Each test uses its own stone number and resident id, so records never meet across
            // tests that share the one host.
            Frithstone stone = ResidentSetup.Stone(8001);
            SettlerController ed = ResidentSetup.Resident("Ed", 8001, "res1");
            try
            {
                ZDO resident = ResidentSetup.Zdo(ed);
                // Raw writes into ZDOExtraData put keys directly on the resident, bypassing the
                // normal setters, which is the state the owner tick must move.
                ResidentSetup.Raw(ZDOExtraData.s_ints, resident, "inn_farmer_markers_configured", 1);
                ResidentSetup.Raw(ZDOExtraData.s_strings, resident, "inn_farmer_markers", TwoMarkers);

                // A single owner tick is enough: the assertions follow it with no further frames.
                ed.RunOwnerTick();

                // The record is compared byte for byte, so any change to the compact layout must
                // also update this array and the identical one seeded in the last test.
                Assert.Equal(new byte[] { 1, 3, 2, 1, 7, 0, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 101, 0, 0, 0, 0, 0, 0, 0 },
                    ResidentSetup.Zdo(stone).GetByteArray("isl_ra_res1"));
                // The raw keys are gone after the move, so a later tick has nothing left to move
                // again.
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_ints, resident, "inn_farmer_markers_configured"));
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_strings, resident, "inn_farmer_markers"));
                // Reads through the resident still succeed, so lookups of these keys are answered
                // from the stone's record.
                Assert.True(resident.GetBool("inn_farmer_markers_configured", false));
                Assert.Equal(TwoMarkers, resident.GetString("inn_farmer_markers", ""));
            }
            finally { ResidentSetup.Destroy(ed, stone); }
        }

        [Fact]
        public void ConfiguredFarmerWithNoMarkersMovesOnceAndReadsBackEmpty()
        {
            Frithstone stone = ResidentSetup.Stone(8004);
            SettlerController ida = ResidentSetup.Resident("Ida", 8004, "res4");
            try
            {
                ZDO resident = ResidentSetup.Zdo(ida);
                ResidentSetup.Raw(ZDOExtraData.s_ints, resident, "inn_farmer_markers_configured", 1);
                ResidentSetup.Raw(ZDOExtraData.s_strings, resident, "inn_farmer_markers", "");

                ida.RunOwnerTick();

                // This record is shorter than the two-marker one because no marker ids follow.
                Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 0, 0, 0 }, ResidentSetup.Zdo(stone).GetByteArray("isl_ra_res4"));
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_ints, resident, "inn_farmer_markers_configured"));
                Assert.False(ResidentSetup.HasRaw(ZDOExtraData.s_strings, resident, "inn_farmer_markers"));
                // The default "x" separates a stored empty list, which reads back as "", from a
                // missing key, which would return "x".
                Assert.Equal("", resident.GetString("inn_farmer_markers", "x"));
            }
            finally { ResidentSetup.Destroy(ida, stone); }
        }

        [Fact]
        public void RemoteStoneGetsTheWriteByRpcAndOnlyItsOwnerAppliesWellFormedPayloads()
        {
            Frithstone stone = ResidentSetup.Stone(8002);
            SettlerController flo = ResidentSetup.Resident("Flo", 8002, "res2");
            try
            {
                ZDO resident = ResidentSetup.Zdo(flo), frith = ResidentSetup.Zdo(stone);
                // Handing the stone to another session makes it remote, so the tick has to send
                // the write rather than store it.
                frith.SetOwner(424242L);
                ResidentSetup.Raw(ZDOExtraData.s_ints, resident, "inn_guard_patrol_configured", 1);
                ResidentSetup.Raw(ZDOExtraData.s_strings, resident, "inn_guard_patrol_route", GuardRoute);

                flo.RunOwnerTick();
                flo.RunOwnerTick(); // within the 1 s retry wait: nothing more is sent
                // Fields are kind, resident id, configured flag and raw value. Kind 2 carries the
                // guard route here, and kind 1 carries farmer markers in the last test.
                string payload = "2|res2|1|" + GuardRoute;
                Assert.Equal(new[] { payload }, stone.Net.SentRpcs.Where(r => r.Key == Rpc).Select(r => (string)r.Value[0]).ToArray());
                // Unlike the locally owned case, the resident keeps its raw key after sending.
                Assert.True(ResidentSetup.HasRaw(ZDOExtraData.s_strings, resident, "inn_guard_patrol_route"));
                // The sender does not write the stone's copy itself.
                Assert.Null(frith.GetByteArray("isl_ra_res2"));

                // Once the local session owns the stone, incoming RPCs reach the applying side.
                frith.SetOwner(ZDOMan.GetSessionID());
                // Rejected in turn: kind 0, kind 4, an empty resident id, and a payload missing
                // its value field.
                foreach (string bad in new[] { "0|res2|1|x", "4|res2|1|x", "2||1|x", "2|res2|1" })
                    stone.Net.InvokeRPC(Rpc, bad);
                Assert.Null(frith.GetByteArray("isl_ra_res2"));

                stone.Net.InvokeRPC(Rpc, payload);
                byte[] record = frith.GetByteArray("isl_ra_res2");
                // The record opens with six fixed bytes; the last two are 1 here, where the
                // empty-route record in the next test holds 0.
                Assert.Equal(new byte[] { 1, 12, 0, 0, 1, 1 }, record.Take(6).ToArray());
                // The route's final value, 99, is read as a 64-bit integer at offset 6.
                Assert.Equal(99L, BitConverter.ToInt64(record, 6));
                // The route point (1, 2, 3) is read as three floats at offsets 14, 18 and 22.
                Assert.Equal(new[] { 1f, 2f, 3f }, new[] { 14, 18, 22 }.Select(i => BitConverter.ToSingle(record, i)).ToArray());
            }
            finally { ResidentSetup.Destroy(flo, stone); }
        }

        [Fact]
        public void ConfiguredFlagWriteIsMirroredToTheStoneAndVanishClearsIt()
        {
            Frithstone stone = ResidentSetup.Stone(8003);
            SettlerController gus = ResidentSetup.Resident("Gus", 8003, "res3");
            // The follower component is added only so that Vanish can be called on it.
            var follower = gus.gameObject.AddComponent<SettlerFollower>();
            try
            {
                ZDO resident = ResidentSetup.Zdo(gus), frith = ResidentSetup.Zdo(stone);
                // A normal Set through the ZDO API, not a raw write, is enough to trigger the
                // mirror onto the stone.
                resident.Set("inn_guard_patrol_configured", true);
                // The flag alone yields an eight-byte record with no route data.
                Assert.Equal(new byte[] { 1, 12, 0, 0, 0, 0, 0, 0 }, frith.GetByteArray("isl_ra_res3"));
                // The bool reads back as int 1; the int.MinValue default would show if the key
                // were missing.
                Assert.Equal(1, resident.GetInt("inn_guard_patrol_configured", int.MinValue));

                follower.Vanish();
                Assert.Null(frith.GetByteArray("isl_ra_res3"));
            }
            finally { ResidentSetup.Destroy(gus, stone); }
        }

        [Fact]
        public void ClearedFarmerBesideAnUnreadableGuardRouteDoesNotComeBackFromTheCompactRecord()
        {
            const string TorchRoute = "AQAAAAEAAAAAAIA/AAAAQAAAQEARcGllY2VfZ3JvdW5kdG9yY2hjAAAAAAAAAA=="; // {1, 1, (1,2,3), piece_groundtorch, 99}
            Frithstone stone = ResidentSetup.Stone(8005);
            SettlerController hal = ResidentSetup.Resident("Hal", 8005, "res5");
            try
            {
                ZDO resident = ResidentSetup.Zdo(hal), frith = ResidentSetup.Zdo(stone);
                // Seeds the stone with the same two-marker record the first test produces, so the
                // resident starts with markers to clear.
                frith.Set("isl_ra_res5", new byte[] { 1, 3, 2, 1, 7, 0, 0, 0, 0, 0, 0, 0, 100, 0, 0, 0, 101, 0, 0, 0, 0, 0, 0, 0 });
                ResidentSetup.Raw(ZDOExtraData.s_ints, frith, "isl_gc_res5", 1);
                ResidentSetup.Raw(ZDOExtraData.s_strings, frith, "isl_gr_res5", TorchRoute); // not a patrol route: stays r103
                // Confirms the resident reads its markers from the stone record before the
                // clearing RPC arrives.
                Assert.Equal(TwoMarkers, resident.GetString("inn_farmer_markers", ""));

                stone.Net.InvokeRPC(Rpc, "1|res5|0|"); // a peer's UI clears the farmer markers

                Assert.Equal("", resident.GetString("inn_farmer_markers", ""));
                Assert.False(resident.GetBool("inn_farmer_markers_configured", false));
                // Clearing the farmer leaves the guard route readable and unchanged, even though
                // that route stays outside the compact record.
                Assert.Equal(TorchRoute, resident.GetString("inn_guard_patrol_route", ""));
            }
            finally { ResidentSetup.Destroy(hal, stone); }
        }
    }
}
