/*
 * Tests the resident combat policy by planting a target and checking what
 * `ApplyResidentCombatPolicy` leaves behind. `CombatKit` builds settlers (`SettlerAI` wired to a
 * `SettlerController`) and creatures (optionally with `MonsterAI`) around a shared origin. It
 * reads and writes the private `m_targetCreature` field of any `BaseAI` through one cached
 * `FieldInfo`. The first test checks that a creature 5 m away that is not after the resident is
 * dropped and the alert cleared. The second reuses one settler and one boar across several steps:
 * close, targeting the resident, setting off, then no target with a stale alert. Every test
 * destroys its objects in `finally`, and the second also restores the shared config value.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Solbero;
using UnityEngine;
using Xunit;

namespace GalmeRex.Tests
{
    /// <summary>Settlers with an AI and creatures for the combat and routing tests, placed away
    /// from other tests' objects.</summary>
    internal static class CombatKit
    {
        internal static readonly Vector3 Origin = new Vector3(-700f, 0f, 700f);
        /// <summary>
        /// Looked up once and shared by `Target` and `SetTarget`, so both work on any `BaseAI`,
        /// `SettlerAI` and `MonsterAI` alike.
        /// </summary>
        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(MonsterAI), "m_targetCreature");

        /// <summary>
        /// The controller is added before the AI so `_controller` can be wired right away.
        /// `HomePosition` is the spawn point, so the settler starts at home. The offset is added to
        /// `Origin`, so callers pass positions relative to it.
        /// </summary>
        internal static SettlerAI Settler(SettlerRole role, Vector3 offset = default(Vector3), string name = "Ada")
        {
            GameObject go = new GameObject(name);
            go.transform.position = Origin + offset;
            go.AddComponent<ZNetView>();
            go.AddComponent<Humanoid>();
            SettlerController settler = go.AddComponent<SettlerController>();
            settler.CurrentRole = role;
            settler.HomePosition = go.transform.position;
            SettlerAI ai = go.AddComponent<SettlerAI>();
            ai._controller = settler;
            return ai;
        }

        /// <summary>A creature; a monster has its own AI and a network view with a ZDO.</summary>
        internal static Character Creature(string name, Vector3 offset, bool monster = true, bool networked = true)
        {
            GameObject go = new GameObject(name);
            go.transform.position = Origin + offset;
            if (monster && networked) go.AddComponent<ZNetView>();
            Character creature = go.AddComponent<Character>();
            creature.m_name = name;
            if (monster) go.AddComponent<MonsterAI>().m_faction = 1;
            return creature;
        }

        /// <summary>
        /// The cast assumes the field holds a `Character` or null.
        /// </summary>
        internal static Character Target(BaseAI ai) { return (Character)TargetField.GetValue(ai); }
        internal static void SetTarget(BaseAI ai, Character target) { TargetField.SetValue(ai, target); }

        /// <summary>
        /// `Bind` on a section and key that are already bound returns that existing entry, so
        /// `default(T)` only applies when the key is new.
        /// </summary>
        internal static ConfigEntry<T> Setting<T>(string section, string key)
        {
            return GalmeRex.Example.Host.GalmeRex.Config.Bind(section, key, default(T), ""); // the bound entry
        }

        /// <summary>
        /// Compares by the length of the difference, so every component must match to within about
        /// 0.001.
        /// </summary>
        internal static void Near(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.001f, "expected " + expected + ", got " + actual);
        }

        internal static void Destroy(params Component[] parts)
        {
            // Null entries are skipped, and each component's whole game object is destroyed, not
            // just the component.
            foreach (Component c in parts) if (c != null) UnityEngine.Object.Destroy(c.gameObject);
        }
    }

    /// <summary>
    /// Tests in the "Host" collection run one after another, which matters because they share the
    /// host, its config and static state.
    /// </summary>
    [Collection("Host")]
    public class CombatTargetTuningTests
    {
        [Fact]
        public void ResidentDropsATargetThatNoLongerThreatensItBeyondFourMetres()
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer);
            // An offset of (3,0,4) puts the boar 5 m from the settler, past the four-metre limit,
            // with no target of its own.
            Character boar = CombatKit.Creature("Boar", new Vector3(3f, 0f, 4f));
            try
            {
                CombatKit.SetTarget(ai, boar);
                ai.ApplyResidentCombatPolicy(); // stock: a live target is kept and alerts the resident
                Assert.Null(CombatKit.Target(ai));
                Assert.False(ai.IsAlerted());
            }
            finally { CombatKit.Destroy(ai, boar); }
        }

        [Fact]
        public void CloseThreateningOrSwitchedOffTargetsAreKeptAndAnEmptyAlertIsCleared()
        {
            SettlerAI ai = CombatKit.Settler(SettlerRole.Farmer);
            // The 10 m height offset does not keep the boar out of range; only the ground distance
            // is compared with the limit.
            Character boar = CombatKit.Creature("Boar", new Vector3(2f, 10f, 2f));
            ConfigEntry<bool> clear = CombatKit.Setting<bool>("Combat", "ClearStaleResidentTargets");
            try
            {
                CombatKit.SetTarget(ai, boar);
                ai.ApplyResidentCombatPolicy(); // 2.8 m on the ground: kept
                Assert.Same(boar, CombatKit.Target(ai));

                // Moved 10 m away, so only the boar targeting this settler can keep it as a
                // target.
                boar.transform.position = CombatKit.Origin + new Vector3(10f, 0f, 0f);
                CombatKit.SetTarget(boar.GetComponent<MonsterAI>(), ai.GetComponent<Character>());
                ai.ApplyResidentCombatPolicy(); // it is after this resident: kept
                Assert.Same(boar, CombatKit.Target(ai));

                // The boar no longer targets anyone, so only the switched-off setting keeps it.
                CombatKit.SetTarget(boar.GetComponent<MonsterAI>(), null);
                clear.Value = false;
                ai.ApplyResidentCombatPolicy();
                Assert.Same(boar, CombatKit.Target(ai));
                clear.Value = true;

                // With no target but the alert flag set by hand, the policy must clear the alert
                // on its own.
                CombatKit.SetTarget(ai, null);
                ai.m_alerted = true;
                ai.ApplyResidentCombatPolicy();
                Assert.False(ai.IsAlerted());
            }
            finally { clear.Value = true; CombatKit.Destroy(ai, boar); }
        }
    }
}
