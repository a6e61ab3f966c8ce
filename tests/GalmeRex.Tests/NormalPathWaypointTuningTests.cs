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
        public void WalkingSettlerKeepsACornerThatPlainAiWouldPass()
        {
            GameObject settler = new GameObject("settler", typeof(SettlerAI));
            GameObject wolf = new GameObject("wolf", typeof(BaseAI));
            try
            {
                Assert.Equal(2, CornersLeftAfterMoveTo(settler.GetComponent<SettlerAI>()));
                Assert.Equal(1, CornersLeftAfterMoveTo(wolf.GetComponent<BaseAI>()));
            }
            finally
            {
                Object.Destroy(settler);
                Object.Destroy(wolf);
            }
        }

        // A walker 0.40 m from its first corner: inside vanilla's 0.50 m, outside the 0.35 m setting.
        private static int CornersLeftAfterMoveTo(BaseAI ai)
        {
            var path = (List<Vector3>)AccessTools.Field(typeof(BaseAI), "m_path").GetValue(ai);
            path.Clear();
            path.Add(new Vector3(0.4f, 0f, 0f));
            path.Add(new Vector3(5f, 0f, 0f));
            ai.MoveTo(0.1f, new Vector3(5f, 0f, 0f), 1f, false);
            return path.Count;
        }
    }
}
