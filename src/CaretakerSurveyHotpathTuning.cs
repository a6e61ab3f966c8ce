/*
 * Lets only the first ConsiderTidying call through during one outermost Survey call on the same
 * caretaker instance. The Survey prefix records the instance and resets the call counter when
 * depth is 0. The finalizer unwinds the depth and clears the state, even on an exception. The
 * ConsiderTidying prefix counts calls and skips every call after the first. All of this state is
 * thread-static.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace GalmeRex {
    internal static class CaretakerSurveyHotpathTuning {
        private static ConfigEntry<bool> _enabled;
        private static ManualLogSource _log;
        [ThreadStatic] private static int _surveyDepth;
        [ThreadStatic] private static object _surveyInstance;
        [ThreadStatic] private static int _tidyingCalls;
        /// <summary>
        /// Set only after both patches are installed. Active checks it, so a failed bind leaves
        /// every prefix inert.
        /// </summary>
        private static bool _bound;
        internal static void Initialize(ConfigFile config, ManualLogSource log, Harmony harmony) {
            _log=log;
            _enabled=config.Bind("Performance","SuppressDuplicateCaretakerTidyingPass",true,"Within one caretaker Survey call, run the stock sorting/tidying scan only once. Stock can repeat the same negative scan twice in the same frame even though no storage state changes between the two passes.");
            var caretaker=AccessTools.TypeByName("Solbero.Jobs.CaretakerJob");
            var survey=caretaker==null?null:AccessTools.Method(caretaker,"Survey");
            var tidying=caretaker==null?null:AccessTools.Method(caretaker,"ConsiderTidying");
            if(survey==null||tidying==null){
                _log?.LogWarning("[CARETAKER-PERF] Caretaker Survey/ConsiderTidying binding failed; stock duplicate tidying scans remain.");
                return;
            }
            // The prefix is ordered ahead of other prefixes and the finalizer after other
            // finalizers.
            harmony.Patch(survey,
                prefix:new HarmonyMethod(typeof(CaretakerSurveyHotpathTuning),nameof(SurveyPrefix)){priority=Priority.First},
                finalizer:new HarmonyMethod(typeof(CaretakerSurveyHotpathTuning),nameof(SurveyFinalizer)){priority=Priority.Last});
            harmony.Patch(tidying,prefix:new HarmonyMethod(typeof(CaretakerSurveyHotpathTuning),nameof(ConsiderTidyingPrefix)){priority=Priority.First});
            _bound=true;
            if(_log==null) return;
            VerboseLogBridge.LogVerbose(_log,"[CARETAKER-PERF] Same-survey duplicate tidying scan suppression enabled: the first stock ConsiderTidying pass runs unchanged; a second identical pass in that same Survey call is skipped.");
        }
        private static bool Active => _bound && Plugin.Enabled!=null && Plugin.Enabled.Value && _enabled!=null && _enabled.Value;
        private static void SurveyPrefix(object __instance){
            if(!Active) return;
            // Nested Survey calls keep the outer instance and its count.
            if(_surveyDepth==0){ _surveyInstance=__instance; _tidyingCalls=0; }
            _surveyDepth++;
        }
        private static Exception SurveyFinalizer(Exception __exception){
            if(_surveyDepth>0){
                _surveyDepth--;
                if(_surveyDepth==0){ _surveyInstance=null; _tidyingCalls=0; }
            }
            return __exception;
        }
        private static bool ConsiderTidyingPrefix(object __instance){
            // Calls outside a survey, or on a different instance than the one surveying, run
            // normally and are not counted.
            if(!Active || _surveyDepth<=0 || !ReferenceEquals(__instance,_surveyInstance)) return true;
            _tidyingCalls++;
            // Example: the first call makes the count 1 and returns true, so the original runs.
            // The second makes it 2 and returns false, so the original is skipped.
            return _tidyingCalls==1;
        }
    }
}
