/*
 * Checks that a settler's fresh nav path loses its corners when the far end is clear, while a
 * plain BaseAI keeps them. Both agents start at the same point, with three corners fed into
 * Pathfinding.instance. FindPath calls BaseAI's private FindPath by reflection and reads back the
 * private m_path list.
 */
using System.Collections.Generic;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class NormalNavPathSmoothingTuningTests
    {
        [Fact]
        public void SettlerNavPathLosesCornersWhenTheFarCornerIsClear()
        {
            Vector3 from = new Vector3(200f, 0f, -200f), target = new Vector3(204f, 0f, -200f);
            // The corners zigzag 0.1 m to either side of the straight line from the start to the
            // target.
            Vector3[] corners = { new Vector3(201f, 0f, -199.9f), new Vector3(202f, 0f, -200.1f), new Vector3(203f, 0f, -199.9f) };
            GameObject settler = new GameObject("smooth-settler", typeof(SettlerAI));
            GameObject wolf = new GameObject("smooth-wolf", typeof(BaseAI));
            settler.transform.position = wolf.transform.position = from;
            Pathfinding.instance.m_corners.AddRange(corners);
            try
            {
                Assert.Equal(new[] { target }, FindPath(settler.GetComponent<SettlerAI>(), target));
                // The same fresh path (same time and target) is smoothed only once.
                Assert.Equal(5, FindPath(settler.GetComponent<SettlerAI>(), target).Count);
                // The wolf is a plain BaseAI, so it keeps every point.
                Assert.Equal(5, FindPath(wolf.GetComponent<BaseAI>(), target).Count);
            }
            finally
            {
                // The corners are removed so that later tests in the collection find the shared
                // Pathfinding instance as before.
                foreach (Vector3 c in corners) Pathfinding.instance.m_corners.Remove(c);
                Object.Destroy(settler);
                Object.Destroy(wolf);
            }
        }

        private static List<Vector3> FindPath(BaseAI ai, Vector3 target)
        {
            Assert.True((bool)AccessTools.Method(typeof(BaseAI), "FindPath").Invoke(ai, new object[] { target }));
            return (List<Vector3>)AccessTools.Field(typeof(BaseAI), "m_path").GetValue(ai);
        }
    }
}
