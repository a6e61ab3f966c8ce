/*
 * Checks when civilian settlers run or walk. On a work trip the settler walks near both ends and
 * runs the middle, and trips under 5 m are walked throughout. Meal and seat trips run while more
 * than 20 m of planned path remain, measured along a recovery route when one exists. Urgent GoTo
 * calls and the caretaker's loose-item pickups still get to run. Settler builds a bare
 * SettlerController with only a role set.
 */
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class CivilianPaceTuningTests
    {
        /// <summary>
        /// No ZNetView or SettlerAI is added here; the tests that need an AI add one themselves.
        /// </summary>
        private static SettlerController Settler(SettlerRole role)
        {
            GameObject go = new GameObject("settler");
            SettlerController settler = go.AddComponent<SettlerController>();
            settler.CurrentRole = role;
            return settler;
        }

        [Fact]
        public void WorkTripWalksOutRunsTheMiddleAndWalksIn()
        {
            SettlerController settler = Settler(SettlerRole.Farmer);
            Vector3 field = new Vector3(10, 0, 0);
            try
            {
                // Stock: a requested run runs the whole way and never forces a walk.
                Assert.True(settler.AllowCivilRun(true, field));
                // At the start of a 10 m trip the run is allowed but a walk is forced.
                Assert.True(settler.ShouldForceWalk);
                settler.transform.position = new Vector3(5, 0, 0);
                // Halfway out, at 5 m, the settler runs.
                Assert.True(settler.AllowCivilRun(true, field));
                Assert.False(settler.ShouldForceWalk);
                settler.transform.position = new Vector3(8, 0, 0);
                // At 8 m, 2 m short of the field, the walk is forced again.
                Assert.True(settler.ShouldForceWalk);

                // A trip shorter than 5 m walks all the way.
                Assert.False(settler.AllowCivilRun(true, new Vector3(8, 0, 3)));
            }
            finally { Object.Destroy(settler.gameObject); }
        }

        [Fact]
        public void MealAndSeatTripsRunUntilTwentyMetresOfPlannedPathRemain()
        {
            SettlerController settler = Settler(SettlerRole.Cook);
            Container pantry = new GameObject("pantry").AddComponent<Container>();
            Chair chair = new GameObject("chair").AddComponent<Chair>();
            // The AI is attached and assigned by hand because Settler adds none.
            settler._ai = settler.gameObject.AddComponent<SettlerAI>();
            try
            {
                pantry.transform.position = new Vector3(30, 0, 0);
                settler.Meals._mealSource = pantry;
                settler.Meals.MealTick();
                // The pantry is 30 m away, more than 20 m, so the settler runs.
                Assert.True(settler._running);

                pantry.transform.position = new Vector3(15, 0, 0);
                settler.Meals.MealTick();
                // At 15 m, under 20 m, it walks.
                Assert.False(settler._running);

                // 12 m away in a straight line, but the planned way round is 32 m.
                chair.transform.position = new Vector3(12, 0, 0);
                settler._ai._requestedTarget = chair.transform.position;
                // The route is measured point to point: 10 m from the origin to (0,0,10), 12 m
                // across, and 10 m down to the chair, 32 m in all, which is more than 20.
                settler._ai._recoveryRoute = new SettlerAI.RecoveryRoute { Points = { new Vector3(0, 0, 10), new Vector3(12, 0, 10) } };
                settler.Seats.WalkToSeat(chair);
                Assert.True(settler._running);
            }
            finally
            {
                Object.Destroy(settler.gameObject);
                Object.Destroy(pantry.gameObject);
                Object.Destroy(chair.gameObject);
            }
        }

        [Fact]
        public void UrgentGoToKeepsStockPaceAndCaretakerPickupsAskToRun()
        {
            SettlerController settler = Settler(SettlerRole.Caretaker);
            SettlerAI ai = settler.gameObject.AddComponent<SettlerAI>();
            Vector3 near = new Vector3(3, 0, 0);
            try
            {
                settler.GoTo(near, 1f, true, SettlerWork.TargetKind.Chase, "GuardJob.cs", "Tick");
                // After an urgent chase order even a 3 m trip may run, although a trip under 5 m
                // is otherwise walked.
                Assert.True(settler.AllowCivilRun(true, near));

                // The caller is passed as a full path and the run is still requested, so the
                // caller match does not need the bare file name.
                settler.GoTo(near, 1f, false, SettlerWork.TargetKind.Work, "C:/src/CaretakerJob.cs", "CollectLoose");
                Assert.True(ai._run);
            }
            finally { Object.Destroy(settler.gameObject); }
        }
    }
}
