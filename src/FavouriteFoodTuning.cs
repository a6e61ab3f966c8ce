/*
 * Gives each settler a hidden favourite from a fixed list of cheap foods, stored as an integer id
 * on the settler's ZDO, and applies it through Harmony postfixes on the meal and needs classes.
 * The FindFoodSource prefix and postfix bracket a thread-static favourite, so the FoodValue
 * postfix, running during that search, subtracts a large bonus from the favourite's value.
 * FindCarriedFood is redirected to a carried favourite. After TryStartEating, a favourite meal
 * grants happiness and a morale reason once per meal slot per day, and Settle re-adds that reason
 * on the stamped day. Hook exceptions are swallowed and logged once each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

internal static class FavouriteFoodTuning
{
	/// <summary>
	/// Legacy key that held the favourite's shared name as a string. FavouriteFor and
	/// MigrateExistingFavourite move it to the integer id key and remove it.
	/// </summary>
	private const string FavouriteKey = "isl_favourite_food";

	private const string FavouriteIdKey = "isl_favourite_food_id";

	/// <summary>
	/// Day of the last favourite meal, used by SettlePostfix to re-add the morale reason on that
	/// day.
	/// </summary>
	private const string FavouriteReasonDayKey = "isl_favourite_food_reason_day";

	/// <summary>
	/// Breakfast and dinner keep separate day stamps, so each slot can award the bonus once per
	/// day.
	/// </summary>
	private const string FavouriteBreakfastDayKey = "isl_favourite_food_breakfast_day";

	private const string FavouriteDinnerDayKey = "isl_favourite_food_dinner_day";

	private const string HappinessKey = "inn_happiness";

	private const string MoraleReasonsKey = "inn_morale_reasons";

	private const string LastFoodKey = "inn_last_food";

	private const string MealEndKey = "inn_meal_end";

	private const string FavouriteReason = "Ate favourite food";

	private const float HappinessBonus = 2f;

	/// <summary>
	/// Subtracted from FoodValue's result for the favourite while FindFoodSource is running.
	/// </summary>
	private const float FavouriteScoreBonus = 20000f;

	/// <summary>
	/// A stored id is this array's index plus one, so reordering or inserting entries changes which
	/// food an existing saved id refers to.
	/// </summary>
	private static readonly string[] CheapFoodPrefabs = new string[11]
	{
		"Raspberry", "Blueberries", "Cloudberry", "Mushroom", "MushroomYellow", "Honey", "Carrot", "Onion", "NeckTailGrilled", "CookedMeat",
		"DeerMeatCooked"
	};

	/// <summary>
	/// The pool and both id maps are cleared and refilled together by RefreshPool, so every pool
	/// entry is a key of FavouriteIdByShared.
	/// </summary>
	private static readonly List<string> FavouritePool = new List<string>();

	private static readonly Dictionary<string, int> FavouriteIdByShared = new Dictionary<string, int>(StringComparer.Ordinal);

	private static readonly Dictionary<int, string> FavouriteSharedById = new Dictionary<int, string>();

	/// <summary>
	/// Instance id of the ObjectDB the pool was built from; a different ObjectDB triggers a
	/// rebuild.
	/// </summary>
	private static int _poolObjectDbId;

	/// <summary>
	/// Holds the favourite only for the current FindFoodSource call on this thread, so FoodValue
	/// calls outside that call are left unchanged.
	/// </summary>
	[ThreadStatic]
	private static string _scoringFavourite;

	private static readonly HashSet<string> ReportedAssignments = new HashSet<string>(StringComparer.Ordinal);

	private static readonly HashSet<string> LoggedFailures = new HashSet<string>(StringComparer.Ordinal);

	private static ManualLogSource _log;

	/// <summary>
	/// Set only after all five patches succeed; Active also requires Plugin.Enabled.
	/// </summary>
	private static bool _available;

	private static Type _controllerType;

	private static Type _mealsType;

	private static Type _needsType;

	private static FieldInfo _mealSettlerField;

	private static FieldInfo _needsSettlerField;

	private static FieldInfo _controllerNviewField;

	private static FieldInfo _controllerInventoryField;

	private static bool Active
	{
		get
		{
			if (_available)
			{
				ConfigEntry<bool> enabled = Plugin.Enabled;
				if (enabled != null)
				{
					return enabled.Value;
				}
			}
			return false;
		}
	}

	internal static void Initialize(ManualLogSource log, Harmony harmony)
	{
		_log = log;
		_controllerType = AccessTools.TypeByName("Solbero.SettlerController");
		_mealsType = AccessTools.TypeByName("Solbero.SettlerMeals");
		_needsType = AccessTools.TypeByName("Solbero.SettlerNeeds");
		if ((object)_controllerType == null || (object)_mealsType == null || (object)_needsType == null)
		{
			_log.LogWarning("[FAVOURITE-FOOD] Required Solbero meal/needs types were not found; favourite foods disabled.");
			return;
		}
		_mealSettlerField = AccessTools.Field(_mealsType, "_settler");
		_needsSettlerField = AccessTools.Field(_needsType, "_settler");
		_controllerNviewField = AccessTools.Field(_controllerType, "_nview");
		_controllerInventoryField = AccessTools.Field(_controllerType, "_inv");
		// This overload is chosen by its four parameters with a bool first, not by the full
		// signature.
		MethodInfo findFoodSourceMethod = _mealsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault((MethodInfo m) => m.Name == "FindFoodSource" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(bool));
		MethodInfo foodValueMethod = AccessTools.Method(_mealsType, "FoodValue", new Type[1] { typeof(ItemDrop.ItemData) }, (Type[])null);
		MethodInfo findCarriedFoodMethod = AccessTools.Method(_mealsType, "FindCarriedFood", Type.EmptyTypes, (Type[])null);
		MethodInfo tryStartEatingMethod = _mealsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault((MethodInfo m) => m.Name == "TryStartEating" && m.GetParameters().Length == 4);
		MethodInfo settleMethod = _needsType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault((MethodInfo m) => m.Name == "Settle" && m.GetParameters().Length == 4);
		if ((object)_mealSettlerField == null || _needsSettlerField == null || _controllerNviewField == null || _controllerInventoryField == null || findFoodSourceMethod == null || foodValueMethod == null || findCarriedFoodMethod == null || tryStartEatingMethod == null || settleMethod == null)
		{
			_log.LogWarning("[FAVOURITE-FOOD] One or more Solbero bindings were unavailable; favourite foods disabled.");
			return;
		}
		try
		{
			harmony.Patch((MethodBase)findFoodSourceMethod, new HarmonyMethod(typeof(FavouriteFoodTuning), "FindFoodSourcePrefix", null), new HarmonyMethod(typeof(FavouriteFoodTuning), "FindFoodSourcePostfix", null), (HarmonyMethod)null, (HarmonyMethod)null);
			harmony.Patch((MethodBase)foodValueMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FavouriteFoodTuning), "FoodValuePostfix", null), (HarmonyMethod)null, (HarmonyMethod)null);
			harmony.Patch((MethodBase)findCarriedFoodMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FavouriteFoodTuning), "FindCarriedFoodPostfix", null), (HarmonyMethod)null, (HarmonyMethod)null);
			harmony.Patch((MethodBase)tryStartEatingMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FavouriteFoodTuning), "TryStartEatingPostfix", null), (HarmonyMethod)null, (HarmonyMethod)null);
			harmony.Patch((MethodBase)settleMethod, (HarmonyMethod)null, new HarmonyMethod(typeof(FavouriteFoodTuning), "SettlePostfix", null), (HarmonyMethod)null, (HarmonyMethod)null);
			_available = true;
			VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-FOOD] Residents have a persistent hidden favourite chosen from cheap/common vanilla foods. Favourite preference is applied inside Solbero's stock food scoring, so it cannot replace a valid stock source with an invalid one. Eating it gives +2 happiness and morale reason 'Ate favourite food'.");
		}
		catch (Exception ex)
		{
			_log.LogError($"[FAVOURITE-FOOD] Failed to install favourite-food hooks: {ex}");
		}
	}

	private static ZDO ControllerZdo(object controller)
	{
		if (controller == null || _controllerNviewField == null)
		{
			return null;
		}
		if (!(_controllerNviewField.GetValue(controller) is ZNetView nview) || nview == null || !nview.IsValid())
		{
			return null;
		}
		return nview.GetZDO();
	}

	/// <summary>
	/// Rebuilds when the ObjectDB instance changed or the pool is empty, and does nothing while no
	/// ObjectDB exists. An empty pool therefore retries on every call.
	/// </summary>
	private static void RefreshPool()
	{
		ObjectDB instance = ObjectDB.instance;
		if (!(instance == null))
		{
			int instanceID = instance.GetInstanceID();
			if (_poolObjectDbId != instanceID || FavouritePool.Count <= 0)
			{
				_poolObjectDbId = instanceID;
				FavouritePool.Clear();
				FavouriteIdByShared.Clear();
				FavouriteSharedById.Clear();
				HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);
				for (int i = 0; i < CheapFoodPrefabs.Length; i++)
				{
					string prefabName = CheapFoodPrefabs[i];
					GameObject itemPrefab = instance.GetItemPrefab(prefabName);
					ItemDrop itemDrop = ((!(itemPrefab != null)) ? null : itemPrefab.GetComponent<ItemDrop>());
					ItemDrop.ItemData itemData = ((itemDrop != null) ? itemDrop.m_itemData : null);
					// Skipped foods still advance i, so ids stay tied to list position: if index 1
					// is missing, the entry at index 2 still gets id 3.
					if (!IsNutritiousFood(itemData))
					{
						continue;
					}
					string name = itemData.m_shared.m_name;
					// When two prefabs share a display name, the first one keeps its id and later
					// ones are dropped.
					if (!string.IsNullOrEmpty(name) && seenNames.Add(name))
					{
						int id = i + 1;
						FavouritePool.Add(name);
						FavouriteIdByShared[name] = id;
						FavouriteSharedById[id] = name;
					}
				}
			}
		}
	}

	/// <summary>
	/// A consumable counts when any of food, stamina or eitr is positive.
	/// </summary>
	private static bool IsNutritiousFood(ItemDrop.ItemData item)
	{
		if (item == null || item.m_shared == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
		{
			return false;
		}
		if (!(item.m_shared.m_food > 0f) && !(item.m_shared.m_foodStamina > 0f))
		{
			return item.m_shared.m_foodEitr > 0f;
		}
		return true;
	}

	/// <summary>
	/// Resolves the favourite in order: a stored id known to the pool, then a legacy name that
	/// migrates to its id, then a fresh pick from the ZDO uid. Returns null without a valid ZDO or
	/// a non-empty pool.
	/// </summary>
	private static string FavouriteFor(object controller)
	{
		ZDO zdo = ControllerZdo(controller);
		if (zdo == null)
		{
			return null;
		}
		RefreshPool();
		if (FavouritePool.Count == 0)
		{
			return null;
		}
		int storedId = zdo.GetInt("isl_favourite_food_id");
		string favourite = null;
		if (storedId > 0)
		{
			FavouriteSharedById.TryGetValue(storedId, out favourite);
		}
		if (string.IsNullOrEmpty(favourite))
		{
			string legacy = CompactResidentStateTuning.RawGetString(zdo, "isl_favourite_food", string.Empty);
			if (!string.IsNullOrEmpty(legacy) && FavouriteIdByShared.TryGetValue(legacy, out var migratedId))
			{
				favourite = legacy;
				zdo.Set("isl_favourite_food_id", migratedId);
				CompactResidentStateTuning.RemoveRawString(zdo, "isl_favourite_food");
			}
		}
		if (string.IsNullOrEmpty(favourite))
		{
			// Masking the sign bit keeps the index non-negative; for example, hash 17 with a
			// 10-food pool picks entry 7. The pick depends only on the uid, so it repeats while
			// the pool is unchanged.
			int hash = zdo.m_uid.GetHashCode() & 0x7FFFFFFF;
			favourite = FavouritePool[hash % FavouritePool.Count];
			if (FavouriteIdByShared.TryGetValue(favourite, out var assignedId))
			{
				zdo.Set("isl_favourite_food_id", assignedId);
			}
		}
		ReportFavouriteOnce(controller, zdo, favourite);
		return favourite;
	}

	/// <summary>
	/// Returns true only when a legacy name maps to a pool id. Unknown names stay in place as the
	/// legacy string.
	/// </summary>
	internal static bool MigrateExistingFavourite(ZDO zdo)
	{
		if (zdo == null)
		{
			return false;
		}
		string text = CompactResidentStateTuning.RawGetString(zdo, "isl_favourite_food", string.Empty);
		if (string.IsNullOrEmpty(text))
		{
			return false;
		}
		RefreshPool();
		if (!FavouriteIdByShared.TryGetValue(text, out var value))
		{
			return false;
		}
		zdo.Set("isl_favourite_food_id", value);
		CompactResidentStateTuning.RemoveRawString(zdo, "isl_favourite_food");
		return true;
	}

	private static void ReportFavouriteOnce(object controller, ZDO zdo, string favourite)
	{
		if (_log != null && zdo != null && !string.IsNullOrEmpty(favourite))
		{
			// Keyed by ZDO uid, so each resident's favourite is logged at most once per process.
			if (ReportedAssignments.Add(zdo.m_uid.ToString()))
			{
				VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-FOOD] " + ControllerName(controller) + " favourite is " + favourite + " (hidden from resident UI).");
			}
		}
	}

	/// <summary>
	/// The previous value goes into __state and the postfix restores it, so a nested FindFoodSource
	/// call cannot leave the outer call's favourite changed. When inactive, the favourite is
	/// cleared for the duration.
	/// </summary>
	private static void FindFoodSourcePrefix(object __instance, out string __state)
	{
		__state = _scoringFavourite;
		if (!Active || __instance == null)
		{
			_scoringFavourite = null;
			return;
		}
		try
		{
			_scoringFavourite = FavouriteFor(_mealSettlerField.GetValue(__instance));
		}
		catch (Exception ex)
		{
			_scoringFavourite = null;
			LogOnce("source-prefix", ex);
		}
	}

	private static void FindFoodSourcePostfix(string __state)
	{
		_scoringFavourite = __state;
	}

	private static void FoodValuePostfix(ItemDrop.ItemData __0, ref float __result)
	{
		if (Active && !string.IsNullOrEmpty(_scoringFavourite) && __0 != null && __0.m_shared != null && string.Equals(__0.m_shared.m_name, _scoringFavourite, StringComparison.Ordinal))
		{
			__result -= FavouriteScoreBonus;
		}
	}

	/// <summary>
	/// Keeps the stock result if it is already the favourite. Otherwise it swaps in the first
	/// non-empty, nutritious favourite stack from the settler's inventory, and keeps the stock pick
	/// if there is none.
	/// </summary>
	private static void FindCarriedFoodPostfix(object __instance, ref ItemDrop.ItemData __result)
	{
		if (!Active || __instance == null)
		{
			return;
		}
		try
		{
			object value = _mealSettlerField.GetValue(__instance);
			string favourite = FavouriteFor(value);
			if (string.IsNullOrEmpty(favourite))
			{
				return;
			}
			if (__result != null && __result.m_shared != null && __result.m_shared.m_name == favourite)
			{
				return;
			}
			if (!(_controllerInventoryField.GetValue(value) is Inventory inventory))
			{
				return;
			}
			ItemDrop.ItemData itemData = inventory.GetAllItems().FirstOrDefault((ItemDrop.ItemData item) => item != null && item.m_stack > 0 && item.m_shared != null && item.m_shared.m_name == favourite && IsNutritiousFood(item));
			if (itemData != null)
			{
				__result = itemData;
			}
		}
		catch (Exception ex)
		{
			LogOnce("carried", ex);
		}
	}

	private static void TryStartEatingPostfix(object __instance, object[] __args)
	{
		if (!Active || __instance == null || __args == null || __args.Length < 4)
		{
			return;
		}
		try
		{
			object settler = _mealSettlerField.GetValue(__instance);
			ZDO zdo = ControllerZdo(settler);
			if (zdo != null)
			{
				ItemDrop.ItemData eaten = __args.OfType<ItemDrop.ItemData>().FirstOrDefault();
				string favourite = FavouriteFor(settler);
				// Awards only when the eaten item is the favourite, the ZDO's last-food entry
				// names it, and the meal-end stamp is positive after TryStartEating ran.
				if (!(eaten == null) && eaten.m_shared != null && !string.IsNullOrEmpty(favourite) && !(eaten.m_shared.m_name != favourite) && !(zdo.GetString("inn_last_food", string.Empty) != favourite) && !(zdo.GetLong("inn_meal_end") <= 0))
				{
					// Argument 1 is taken as the day and argument 0 as the meal slot, with 1
					// meaning dinner. A non-int day becomes -1, which awards without stamping or
					// day de-duplication.
					int day = ((__args[1] is int) ? ((int)__args[1]) : (-1));
					string key = ((Convert.ToInt32(__args[0]) == 1) ? "isl_favourite_food_dinner_day" : "isl_favourite_food_breakfast_day");
					// Example: dinner on day 12 stamps the dinner key with 12, so a second dinner
					// call on day 12 is skipped, while breakfast on day 12 still awards.
					if (day < 0 || zdo.GetInt(key, int.MinValue) != day)
					{
						if (day >= 0)
						{
							zdo.Set(key, day);
							zdo.Set("isl_favourite_food_reason_day", day);
						}
						// An absent happiness reads as 70, and the sum is clamped to 0..100, so 99
						// becomes 100.
						zdo.Set("inn_happiness", Mathf.Clamp(zdo.GetFloat("inn_happiness", 70f) + HappinessBonus, 0f, 100f));
						AddFavouriteReason(zdo);
						VerboseLogBridge.LogVerbose(_log, "[FAVOURITE-FOOD] " + ControllerName(settler) + " ate favourite food " + favourite + " (+2 happiness; morale reason added).");
					}
				}
			}
		}
		catch (Exception ex)
		{
			LogOnce("eat", ex);
		}
	}

	private static void SettlePostfix(object __instance, object[] __args)
	{
		if (!Active || __instance == null || __args == null || __args.Length < 2)
		{
			return;
		}
		try
		{
			ZDO zdo = ControllerZdo(_needsSettlerField.GetValue(__instance));
			if (zdo != null)
			{
				int day = ((__args[1] is int) ? ((int)__args[1]) : (-1));
				// The reason is re-added only on the day stamped by a favourite meal;
				// AddFavouriteReason keeps it from being duplicated.
				if (day >= 0 && zdo.GetInt("isl_favourite_food_reason_day", int.MinValue) == day)
				{
					AddFavouriteReason(zdo);
				}
			}
		}
		catch (Exception ex)
		{
			LogOnce("settle", ex);
		}
	}

	private static void AddFavouriteReason(ZDO zdo)
	{
		// Reasons are pipe-separated with empty entries dropped, so "Cold|" becomes "Cold|Ate
		// favourite food".
		List<string> list = zdo.GetString("inn_morale_reasons", string.Empty).Split(new char[1] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		if (!list.Contains("Ate favourite food"))
		{
			list.Add("Ate favourite food");
			zdo.Set("inn_morale_reasons", string.Join("|", list));
		}
	}

	private static string ControllerName(object controller)
	{
		if (controller == null)
		{
			return "resident";
		}
		// The PanelName property is looked up on each call; a missing or non-string value falls
		// back to "resident".
		return AccessTools.Property(_controllerType, "PanelName")?.GetValue(controller, null) as string ?? "resident";
	}

	private static void LogOnce(string stage, Exception ex)
	{
		// The key combines stage, exception type and message, so a repeated failure is logged
		// once, while a new message logs again.
		string key = stage + ":" + ex.GetType().FullName + ":" + ex.Message;
		if (LoggedFailures.Add(key))
		{
			_log.LogWarning("[FAVOURITE-FOOD] " + stage + " hook failed open; stock meal behavior continues. " + ex.GetType().Name + ": " + ex.Message);
		}
	}
}
