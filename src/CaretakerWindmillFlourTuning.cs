/*
 * Holds two independent patch classes. One makes the settler's litter check also accept two flour
 * item names. It also raises the reach passed to CanInteractWith from 2.8 to 4.25 when the target
 * carries a Smelter whose object name contains "windmill". The other replaces the chest-rules
 * ModifierHeld check with a held-key test on a configurable KeyCode. If a method is missing, only
 * that patch is skipped: a warning is logged and that behaviour stays stock.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
namespace GalmeRex {
    /// Compatibility surface for Solbero caretakers using Windmill machines.
    /// * Additively admits Barley Flour and Oat Flour to Caretaker's existing floor-litter sweep.
    /// * Machine-interact calls with the existing 2.8m tolerance switch to a 4.25m tolerance
    ///   when the target smelter object is named Windmill.
    internal static class CaretakerWindmillFlourTuning {
        private const float StockMachineReach = 2.8f, WindmillMachineReach = 4.25f;
        /// <summary>
        /// One-shot latch, so a failing windmill probe is logged only once.
        /// </summary>
        private static ManualLogSource _log; private static bool _loggedFailure;
        internal static void Initialize(ManualLogSource log, Harmony harmony){
            _log=log;
            var settler=AccessTools.TypeByName("Solbero.SettlerController");
            if(settler==null){ _log.LogWarning("[CARETAKER-MILL] Solbero SettlerController missing; flour/windmill compatibility disabled."); return; }
            var litter=AccessTools.Method(settler,"IsSettlementLitter",new Type[]{typeof(ItemDrop.ItemData)});
            // Each patch is installed on its own, so a missing litter method does not block the
            // reach patch.
            if(litter!=null) harmony.Patch(litter,postfix:new HarmonyMethod(typeof(CaretakerWindmillFlourTuning),nameof(IsSettlementLitterPostfix)));
            else _log.LogWarning("[CARETAKER-MILL] IsSettlementLitter(ItemData) missing; flour floor pickup extension unavailable.");
            var reach=AccessTools.Method(settler,"CanInteractWith",new Type[]{typeof(GameObject),typeof(float)});
            if(reach!=null) harmony.Patch(reach,prefix:new HarmonyMethod(typeof(CaretakerWindmillFlourTuning),nameof(CanInteractWithPrefix)));
            else _log.LogWarning("[CARETAKER-MILL] CanInteractWith(GameObject,float) missing; windmill interaction reach extension unavailable.");
            VerboseLogBridge.LogVerbose(_log, "[CARETAKER-MILL] Existing NavMesh/Approach movement retained; windmill final interaction tolerance "+StockMachineReach.ToString("0.00")+"m -> "+WindmillMachineReach.ToString("0.00")+"m. Barley Flour and Oat Flour are admitted to the existing Caretaker litter scan.");
        }
        private static void IsSettlementLitterPostfix(ItemDrop.ItemData __0,ref bool __result){
            // Can only turn false into true; an item the original accepts is never rejected. Names
            // are localization tokens compared ordinally and case-sensitively.
            if(__result || !Active || __0==null || __0.m_shared==null) return;
            string n=__0.m_shared.m_name;
            if(string.Equals(n,"$item_barleyflour",StringComparison.Ordinal) || string.Equals(n,"$item_oatflour",StringComparison.Ordinal)) __result=true;
        }
        private static void CanInteractWithPrefix(GameObject __0,ref float __1){
            // Only reaches within 0.01 of 2.8 are changed. For example, 2.805 qualifies but 3.0
            // passes through unchanged. The tolerance avoids exact float equality.
            if(!Active || __0==null || Math.Abs(__1-StockMachineReach)>0.01f) return;
            // __1 is passed by ref, so the original receives 4.25 instead of 2.8.
            try { if(IsWindmill(__0)) __1=WindmillMachineReach; }
            catch(Exception ex){ if(!_loggedFailure){ _loggedFailure=true; _log?.LogWarning("[CARETAKER-MILL] Windmill reach probe failed once; stock reach retained where probing fails. "+ex.GetType().Name+": "+ex.Message); } }
        }
        private static bool IsWindmill(GameObject target){
            if(target==null)return false;
            // The Smelter may sit on the target or on any parent. The name tested comes from the
            // object holding the Smelter, and any object that contains "windmill" in any case
            // matches, such as "Windmill(Clone)".
            var smelter=target.GetComponent<Smelter>() ?? target.GetComponentInParent<Smelter>();
            if(smelter==null)return false;
            GameObject owner=smelter.gameObject;
            string name=owner!=null?owner.name:target.name;
            return !string.IsNullOrEmpty(name) && name.IndexOf("windmill",StringComparison.OrdinalIgnoreCase)>=0;
        }
        private static bool Active=>Plugin.Enabled!=null && Plugin.Enabled.Value;
    }
    /// Makes the modifier key that opens Solbero's chest-rules UI configurable; the rest of
    /// its sort implementation is left intact.
    internal static class ChestSortUiTuning {
        private static ConfigEntry<KeyCode> _modifier; private static ManualLogSource _log; private static bool _installed;
        internal static void Initialize(ConfigFile config,ManualLogSource log,Harmony harmony){
            _log=log;
            _modifier=config.Bind("UI", "ChestRulesModifierKey", KeyCode.LeftShift,
                "Modifier held while pressing Valheim's normal Use/Interact key to open Solbero's chest-rules UI. Default LeftShift gives Shift+E with default controls. This is tested as a directly-held Unity key (not a KeyboardShortcut edge/press). Set to None to open the rules UI with plain Use/Interact.");
            // Looks up a nested type that may be non-public.
            Type patch=AccessTools.TypeByName("Solbero.ChestSortPanel")?.GetNestedType("OpenPatch",BindingFlags.Public|BindingFlags.NonPublic);
            // Matches only a static parameterless overload.
            MethodInfo method=patch?.GetMethod("ModifierHeld",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static,null,Type.EmptyTypes,null);
            if(method==null){ _log.LogWarning("[UI] Could not find Solbero.ChestSortPanel.OpenPatch.ModifierHeld; chest-rules modifier remains stock Shift/Run."); return; }
            harmony.Patch(method,prefix:new HarmonyMethod(typeof(ChestSortUiTuning),nameof(ModifierHeldPrefix)));
            _installed=true;
            VerboseLogBridge.LogVerbose(_log,"[UI] Solbero chest-rules modifier is configurable with UI.ChestRulesModifierKey (default LeftShift + normal Use/Interact).");
        }
        /// <summary>
        /// Input.GetKey reports the held state, so the result is true on every frame the key is
        /// down, not just on the press edge.
        /// </summary>
        private static bool ModifierHeldPrefix(ref bool __result){
            // Falls back to the original check when not installed, when the plugin is disabled, or
            // when the entry is missing.
            if(!_installed || Plugin.Enabled==null || !Plugin.Enabled.Value || _modifier==null) return true;
            KeyCode key=_modifier.Value;
            // None always reports the modifier as held, so plain Use/Interact opens the rules UI.
            if(key==KeyCode.None){ __result=true; return false; }
            __result=Input.GetKey(key);
            return false;
        }
    }
}
