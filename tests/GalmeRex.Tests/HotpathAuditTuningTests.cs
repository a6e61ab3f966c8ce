using GalmeRex.Example;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class HotpathAuditTuningTests
    {
        /// <summary>Runs in the audited start: a slow synchronous route check (the incremental planner
        /// is off there, so it searches its whole 4 ms budget), a forage search and a storage
        /// approach by Ada, then frames until the first summary.</summary>
        internal static void AdaWorks()
        {
            SettlerController ada = new GameObject("Ada", typeof(SettlerController)).GetComponent<SettlerController>();
            GameObject block = new GameObject("audit-block", typeof(BoxCollider));
            Vector3 start = new Vector3(-300f, 0f, -300f), walledIn = new Vector3(-270f, 0f, -300f);
            block.transform.position = walledIn;
            block.GetComponent<BoxCollider>().size = new Vector3(4f, 4f, 4f);
            Host.RunFrames(21); // a slow call is reported at most once per 2 s, counted from the start
            CivilPathPlanner.HasRoute(start, walledIn, Pathfinding.AgentType.Humanoid);
            ada.TryFindForageTarget(out Pickable _);
            GameObject chest = new GameObject("chest", typeof(Container));
            chest.transform.position = new Vector3(6f, 0f, 0f);
            ada.ApproachStorage(chest, false);
            Host.RunFrames(80);
        }

        [Fact]
        public void AuditOnInTheCfgAtStartBindsEveryMemberAndLogsSlowCallsAndSummaries()
        {
            string[] log = VersionProbe.Run(null, "[Diagnostics]\nEnabled = true\nHotpathAuditEnabled = true\n[Performance]\nPhysicalPlannerIncrementalEnabled = false\n", true, AdaWorks);

            Assert.DoesNotContain(log, l => l.Contains("[HOTPATH] Could not bind"));
            Assert.Contains(log, l => l.Contains("[HOTPATH-SLOW] nav.HasRouteSync "));
            string summary = Assert.Single(log, l => l.Contains("[HOTPATH] 10s methods: "));
            Assert.Contains("nav.HasRouteSync 1x total=", summary);
            Assert.Contains("search.Forage 1x total=", summary);
            Assert.Contains("storage.FindPost 1x total=", summary);
            Assert.Contains("@Ada", summary);
        }
    }
}
