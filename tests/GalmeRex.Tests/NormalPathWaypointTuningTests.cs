/*
 * Checks how close a settler must get to a path corner before it drops that corner, compared with
 * a plain BaseAI. CornersLeftAfterMoveTo lays a two-point path with a corner at the given x and
 * the end at (5,0,0). It then runs one MoveTo from the default position at the origin and returns
 * how many points remain: 2 means the corner was kept and 1 means it was passed.
 */
using System.Collections.Generic;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class NormalPathWaypointTuningTests
    {
        [Fact]
        public void SettlerKeepsACornerThatPlainAiWouldPass()
        {
            GameObject settler = new GameObject("settler", typeof(SettlerAI));
            GameObject wolf = new GameObject("wolf", typeof(BaseAI));
            try
            {
                // Walking 0.40 m from the corner: inside vanilla's 0.50 m, outside the 0.35 m setting.
                Assert.Equal(2, CornersLeftAfterMoveTo(settler.GetComponent<SettlerAI>(), 0.4f, false));
                Assert.Equal(1, CornersLeftAfterMoveTo(wolf.GetComponent<BaseAI>(), 0.4f, false));
                // Running 0.60 m from it: inside vanilla's 1.00 m, outside the 0.55 m setting.
                Assert.Equal(2, CornersLeftAfterMoveTo(settler.GetComponent<SettlerAI>(), 0.6f, true));
            }
            finally
            {
                Object.Destroy(settler);
                Object.Destroy(wolf);
            }
        }

        private static int CornersLeftAfterMoveTo(BaseAI ai, float fromCorner, bool run)
        {
            var path = (List<Vector3>)AccessTools.Field(typeof(BaseAI), "m_path").GetValue(ai);
            path.Clear();
            path.Add(new Vector3(fromCorner, 0f, 0f));
            path.Add(new Vector3(5f, 0f, 0f));
            // The run flag picks the running distance instead of the walking one.
            ai.MoveTo(0.1f, new Vector3(5f, 0f, 0f), 1f, run);
            return path.Count;
        }
    }
}
