/*
 * Exercises seat handling through the settler's Meals and Seats parts. Sitting stores the pre-sit
 * position in the ZDO keys "inn_lagfix_seat_exit" and "inn_lagfix_seat_exit_valid", and standing
 * up, unloading and reloading all consume them. The file also covers the fallback exit behind a
 * chair when no point is remembered, reservation of a favourite chair, and a caretaker scan that
 * leaves seats alone. Each helper records its objects in _made, and Clean destroys them in
 * finally.
 */
using System.Collections.Generic;
using Solbero;
using Solbero.Jobs;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    [Collection("Host")]
    public class SeatApproachTuningTests
    {
        private readonly List<GameObject> _made = new List<GameObject>();

        /// <summary>
        /// ZNetView and Rigidbody are on the object before SettlerController is added, so the
        /// controller has its ZDO and body from the start.
        /// </summary>
        private SettlerController Settler(Vector3 at)
        {
            GameObject go = new GameObject("settler", typeof(ZNetView), typeof(Rigidbody));
            _made.Add(go);
            go.transform.position = at;
            return go.AddComponent<SettlerController>();
        }

        /// <summary>
        /// The attach point sits 0.5 above the chair. Extra components such as ZNetView and Piece
        /// are added only when a test needs them.
        /// </summary>
        private Chair Chair(Vector3 at, params System.Type[] components)
        {
            GameObject go = new GameObject("chair", components);
            _made.Add(go);
            go.transform.position = at;
            Chair chair = go.AddComponent<Chair>();
            chair.m_attachPoint = new GameObject("attach").transform;
            chair.m_attachPoint.SetParent(go.transform);
            chair.m_attachPoint.position = at + new Vector3(0, 0.5f, 0);
            return chair;
        }

        private void Clean() { foreach (GameObject go in _made) Object.Destroy(go); }

        /// <summary>
        /// Works only for components whose object carries a ZNetView.
        /// </summary>
        private static ZDO Zdo(Component c) { return c.GetComponent<ZNetView>().GetZDO(); }

        [Fact]
        public void StandingUpReturnsToWhereTheSettlerStoodBeforeSitting()
        {
            try
            {
                // The settler starts at the origin, 1 m from the chair along X, so the remembered
                // exit must be the origin.
                SettlerController settler = Settler(Vector3.zero);
                Chair chair = Chair(new Vector3(1, 0, 0));
                settler.Meals.StartMealSit(chair);
                Assert.True(Zdo(settler).GetBool("inn_lagfix_seat_exit_valid"));
                Assert.Equal(Vector3.zero, Zdo(settler).GetVec3("inn_lagfix_seat_exit", Vector3.one));
                settler.Meals.ReleaseMealSeat();
                // The expected exit is the stored origin lifted 0.03 on Y. It must match the
                // transform, the rigidbody and the ZDO, and the valid flag must be cleared
                // afterwards.
                Vector3 exit = new Vector3(0, 0.03f, 0);
                Assert.Equal(exit, settler.transform.position);
                Assert.Equal(exit, settler.GetComponent<Rigidbody>().position);
                Assert.Equal(exit, Zdo(settler).GetPosition());
                Assert.False(Zdo(settler).GetBool("inn_lagfix_seat_exit_valid"));
            }
            finally { Clean(); }
        }

        [Fact]
        public void NonSeatGoToReleasesLingeringSitToAPointBehindTheChair()
        {
            try
            {
                // Seated with no remembered entry point (e.g. sat down before a reload).
                SettlerController settler = Settler(new Vector3(1, 0.5f, 0));
                // The fields are set directly instead of calling StartMealSit, so no exit point is
                // stored and the fallback path is taken.
                settler.Meals._mealChair = Chair(new Vector3(1, 0, 0));
                settler.Meals._mealSitting = true;
                // A GoTo whose target kind is Seat keeps the settler seated. The Work-kind GoTo
                // below ends the sit.
                settler.GoTo(new Vector3(1, 0, 0), 1f, false, SettlerWork.TargetKind.Seat, "", "");
                Assert.True(settler.Meals._mealSitting);
                settler.GoTo(new Vector3(9, 0, 0), 1f, false, SettlerWork.TargetKind.Work, "", "");
                Assert.False(settler.Meals._mealSitting);
                // The fallback exit keeps the chair's X of 1, steps 1.05 along -Z, and is lifted
                // 0.03, giving (1, 0.03, -1.05).
                Assert.True((settler.transform.position - new Vector3(1, 0.03f, -1.05f)).magnitude < 0.01f, settler.transform.position.ToString());
            }
            finally { Clean(); }
        }

        [Fact]
        public void SeatExitSurvivesUnloadAndReload()
        {
            try
            {
                SettlerController settler = Settler(Vector3.zero);
                settler.Meals.StartMealSit(Chair(new Vector3(1, 0, 0)));
                // Only the controller component is destroyed. The ZDO read through the remaining
                // object must then hold the exit point, not the chair.
                Object.Destroy(settler); // unloaded while seated: saved at the exit, not the chair
                Assert.Equal(new Vector3(0, 0.03f, 0), Zdo(_made[0].transform).GetPosition());

                GameObject go = new GameObject("reloaded", typeof(ZNetView), typeof(Rigidbody));
                _made.Add(go);
                // Seeding the ZDO before SettlerController is added stands for a reload: the new
                // controller must move to (1,0,0) and clear the flag.
                Zdo(go.transform).Set("inn_lagfix_seat_exit", new Vector3(1, 0, 0));
                Zdo(go.transform).Set("inn_lagfix_seat_exit_valid", true);
                go.AddComponent<SettlerController>();
                Assert.Equal(new Vector3(1, 0, 0), go.transform.position);
                Assert.False(Zdo(go.transform).GetBool("inn_lagfix_seat_exit_valid"));

                // An exit 10 m away is rejected. The object stays at (1,0,0), and a
                // "[SEAT-RELOAD]" line is logged.
                Zdo(go.transform).Set("inn_lagfix_seat_exit", new Vector3(10, 0, 0));
                Zdo(go.transform).Set("inn_lagfix_seat_exit_valid", true);
                Object.Destroy(go.GetComponent<SettlerController>());
                go.AddComponent<SettlerController>();
                Assert.Equal(new Vector3(1, 0, 0), go.transform.position);
                Assert.True(HostFixture.Logged("[SEAT-RELOAD] Discarded an implausible persisted chair-exit point"));
            }
            finally { Clean(); }
        }

        [Fact]
        public void FavouriteChairIsReservedFirstAndMealSearchTimerRestarts()
        {
            Chair near = null, favourite = null;
            try
            {
                SettlerController settler = Settler(Vector3.zero);
                near = Chair(new Vector3(1, 0, 0));
                // The favourite is 5 m away, farther than the near chair at 1 m, yet
                // ReserveBestSeat must return it. The chair has a ZNetView for its uid and a Piece
                // with creator 7.
                favourite = Chair(new Vector3(5, 0, 0), typeof(ZNetView), typeof(Piece));
                favourite.GetComponent<Piece>().m_creator = 7L;
                ZDO zdo = Zdo(settler);
                zdo.Set("inn_favourite_chair", Zdo(favourite).m_uid);
                zdo.Set("inn_favourite_chair_seat", "seat:0");
                zdo.Set("inn_meal_kind", 2);
                Assert.Same(favourite, settler.Seats.ReserveBestSeat());
                // The search deadline is the current time in milliseconds plus 30000. For example,
                // at 12.5 s it is 12500 + 30000 = 42500.
                Assert.Equal((long)(ZNet.instance.GetTimeSeconds() * 1000.0) + 30000L, zdo.GetLong("inn_meal_search_until"));
            }
            finally { SettlerSeats.SeatReservations.Remove(near); SettlerSeats.SeatReservations.Remove(favourite); Clean(); }
        }

        [Fact]
        public void SeatedCaretakerKeepsItsSeatDuringLooseScanOnly()
        {
            try
            {
                SettlerController settler = Settler(new Vector3(50, 0, 0));
                settler.Meals.StartMealSit(Chair(new Vector3(51, 0, 0)));
                settler.Seats._waitingSitting = true;
                // The loose scan must leave both the waiting sit and the meal sit in place.
                // StopWaitingSit afterwards also ends the meal sit.
                new CaretakerJob().CollectLoose(settler);
                Assert.True(settler.Seats._waitingSitting);
                Assert.True(settler.Meals._mealSitting);
                settler.Seats.StopWaitingSit();
                Assert.False(settler.Meals._mealSitting);
            }
            finally { Clean(); }
        }
    }
}
