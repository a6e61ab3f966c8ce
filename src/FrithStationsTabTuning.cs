/*
 * Adds a Stations tab to the Solbero panel, placed right after its Stock tab. The tab lists
 * player-placed cooking stations, smelters and refillable fireplaces inside the panel's frithstone
 * area as a clickable grid, and clicking a tile toggles whether that station is ignored.
 * Initialize resolves the panel types, fields and helper methods by reflection and installs
 * Harmony hooks on BuildTabs, OpenTab and Refresh. BuildTab clones the Stock button and body,
 * OpenStations shows the cloned body and forces a scan, and each panel Refresh repaints the tiles
 * and rescans at most once a second. All UI state lives in static fields tied to the single panel
 * instance stored in _gui, so a later BuildTabs call replaces it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex
{
    internal static class FrithStationsTabTuning
    {
        private static ManualLogSource _log;
        private static Type _guiType, _frithType, _buttonType, _textType, _imageType, _layoutElementType, _rectTransformType, _localizationType;
        private static FieldInfo _tabBarField, _bodyField, _tabButtonsField, _tabBodiesField, _shownField, _screenBodiesField, _openField, _overField, _frithstoneField;
        private static MethodInfo _gridMethod, _pressMethod, _scrollerMethod, _noteMethod, _chosenMethod, _sayButtonMethod, _coversPointMethod, _localizeMethod;
        private static object _localizationInstance;
        /// <summary>
        /// _gui is the panel instance the tab was built for; hooks and click handlers compare
        /// against it by reference and do nothing for any other panel.
        /// </summary>
        private static object _gui, _tabButton;
        private static Component _tabBody;
        private static object _listParent, _gridParent;
        private static Component _emptyNote;
        /// <summary>
        /// True from OpenStations until HideStations or a failed refresh; RefreshPostfix does no
        /// work while it is false.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Unscaled time before which RefreshStations reuses the last scan; 0 makes the next
        /// refresh scan.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// One entry per created grid button, in the same distance order as Visible.
        /// </summary>
        private static readonly List<StationTile> Tiles = new List<StationTile>();
        /// <summary>
        /// The ordered views the grid was last built from; Scan compares against it to avoid
        /// rebuilding unchanged rows.
        /// </summary>
        private static readonly List<ZNetView> Visible = new List<ZNetView>();

        /// <summary>
        /// Resolves the runtime types by name, then binds fields, helpers and localization and
        /// patches three panel methods. Localization is optional, but a missing UI type stops setup
        /// before any patch is installed. Each patch is attempted on its own, so one missing hook
        /// does not prevent the others.
        /// </summary>
        internal static void Initialize(ManualLogSource log, Harmony harmony)
        {
            _log = log;
            _guiType = AccessTools.TypeByName("Solbero.UI.SolberoGui");
            _frithType = AccessTools.TypeByName("Solbero.Frithstone");
            _buttonType = AccessTools.TypeByName("UnityEngine.UI.Button");
            _textType = AccessTools.TypeByName("UnityEngine.UI.Text");
            _imageType = AccessTools.TypeByName("UnityEngine.UI.Image");
            _layoutElementType = AccessTools.TypeByName("UnityEngine.UI.LayoutElement");
            _rectTransformType = AccessTools.TypeByName("UnityEngine.RectTransform");
            _localizationType = AccessTools.TypeByName("Localization");
            if (_guiType == null || _frithType == null || _buttonType == null || _textType == null || _imageType == null || _layoutElementType == null || _rectTransformType == null)
            {
                _log.LogWarning("[STATIONS-TAB] Required Solbero/UI runtime types were not found; Stations tab disabled.");
                return;
            }
            VerboseLogBridge.LogVerbose(_log, "[STATIONS-TAB] Bound Solbero UI type " + _guiType.FullName + ".");
            BindGui();
            BindLocalization();
            // Lookups use exact parameter lists; a null result is reported by TryPatch rather than
            // thrown here.
            var buildTabs = AccessTools.Method(_guiType, "BuildTabs", Type.EmptyTypes);
            var openTab = AccessTools.Method(_guiType, "OpenTab", new[] { typeof(int) });
            var refresh = AccessTools.Method(_guiType, "Refresh", Type.EmptyTypes);
            TryPatch(harmony, buildTabs, "SolberoGui.BuildTabs", null, "BuildTabsPostfix");
            TryPatch(harmony, openTab, "SolberoGui.OpenTab", "OpenTabPrefix", null);
            TryPatch(harmony, refresh, "SolberoGui.Refresh", null, "RefreshPostfix");
            VerboseLogBridge.LogVerbose(_log, "[STATIONS-TAB] Frith Stations tab hook installed (after Stock; 4-column clickable station grid; grey=ignored, full-colour=managed). Station discovery uses the live CookingStation/Smelter/Fireplace registries when available, with whole-scene lookup only as a compatibility fallback.");
        }

        /// <summary>
        /// Every member is looked up by name, and methods also by parameter count, taking the first
        /// match. Anything not found stays null, and callers check for null before use. The Say
        /// lookup additionally requires a string second parameter to pick the text overload.
        /// </summary>
        private static void BindGui()
        {
            _tabBarField = AccessTools.Field(_guiType, "_tabBar");
            _bodyField = AccessTools.Field(_guiType, "_body");
            _tabButtonsField = AccessTools.Field(_guiType, "_tabButtons");
            _tabBodiesField = AccessTools.Field(_guiType, "_tabBodies");
            _shownField = AccessTools.Field(_guiType, "_shown");
            _screenBodiesField = AccessTools.Field(_guiType, "_screenBodies");
            _openField = AccessTools.Field(_guiType, "_open");
            _overField = AccessTools.Field(_guiType, "_over");
            _frithstoneField = AccessTools.Field(_guiType, "_frithstone");
            _gridMethod = Methods(_guiType, "Grid", 4).FirstOrDefault();
            _pressMethod = Methods(_guiType, "Press", 5).FirstOrDefault();
            _scrollerMethod = Methods(_guiType, "Scroller", 2).FirstOrDefault();
            _noteMethod = Methods(_guiType, "Note", 2).FirstOrDefault();
            _chosenMethod = Methods(_guiType, "Chosen", 2).FirstOrDefault();
            _sayButtonMethod = Methods(_guiType, "Say", 2).FirstOrDefault(m => m.GetParameters()[1].ParameterType == typeof(string));
            // CoversPoint is an instance method on the frithstone object, invoked later by
            // FrithCovers with a point and a second argument.
            _coversPointMethod = _frithType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "CoversPoint" && m.GetParameters().Length == 2);
        }
        /// <summary>
        /// Includes static and instance members of any visibility; the panel helpers found here are
        /// later invoked with a null target.
        /// </summary>
        private static IEnumerable<MethodInfo> Methods(Type type, string name, int parameters)
        {
            return type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == name && m.GetParameters().Length == parameters);
        }
        /// <summary>
        /// Looks for a static instance property first and falls back to a field of that name only
        /// when no property exists. Any exception while reading it leaves the instance null, and
        /// Localize retries this binding later.
        /// </summary>
        private static void BindLocalization()
        {
            if (_localizationType == null)
            {
                return;
            }
            var instanceProperty = _localizationType.GetProperty(
                "instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            var instanceField = instanceProperty == null ? _localizationType.GetField(
                "instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) : null;
            try
            {
                _localizationInstance = instanceProperty != null
                    ? instanceProperty.GetValue(null, null)
                    : instanceField != null ? instanceField.GetValue(null) : null;
            }
            catch
            {
                _localizationInstance = null;
            }
            // Only a Localize overload taking exactly one string is accepted.
            _localizeMethod = _localizationType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "Localize"
                    && m.GetParameters().Length == 1
                    && m.GetParameters()[0].ParameterType == typeof(string));
        }

        /// <summary>
        /// Prefix and postfix names refer to private static methods of this class, resolved through
        /// HarmonyMethod; an empty name means no prefix or postfix. Returns false, after logging,
        /// when the target is missing or Harmony throws.
        /// </summary>
        private static bool TryPatch(Harmony harmony, MethodInfo original, string label, string prefixName = null, string postfixName = null)
        {
            if (original == null)
            {
                _log.LogWarning("[STATIONS-TAB] Missing " + label + "; Stations tab disabled for this hook.");
                return false;
            }
            try
            {
                var prefix = string.IsNullOrEmpty(prefixName) ? null : new HarmonyMethod(typeof(FrithStationsTabTuning), prefixName);
                var postfix = string.IsNullOrEmpty(postfixName) ? null : new HarmonyMethod(typeof(FrithStationsTabTuning), postfixName);
                harmony.Patch(original, prefix: prefix, postfix: postfix);
                return true;
            }
            catch (Exception exception)
            {
                _log.LogWarning("[STATIONS-TAB] Could not patch " + label + ": " + exception.GetType().Name + ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Harmony fills __instance with the panel being built. A failure is logged and all state
        /// cleared, so later hooks see no tab and skip.
        /// </summary>
        private static void BuildTabsPostfix(object __instance)
        {
            try { BuildTab(__instance); }
            catch (Exception exception) { _log.LogWarning("[STATIONS-TAB] Could not build Stations tab: " + exception.GetType().Name + ": " + exception.Message); ClearUiState(); }
        }
        /// <summary>
        /// Runs before the panel switches to one of its own tabs, so the Stations body and
        /// highlight are hidden first; other panel instances are ignored.
        /// </summary>
        private static void OpenTabPrefix(object __instance)
        {
            if (ReferenceEquals(__instance, _gui)) HideStations();
        }
        /// <summary>
        /// Only refreshes for the tracked panel while the Stations body is open and active. On an
        /// exception _open is cleared, so further refreshes skip until the tab is opened again.
        /// </summary>
        private static void RefreshPostfix(object __instance)
        {
            if (!ReferenceEquals(__instance, _gui) || !_open || _tabBody == null || !_tabBody.gameObject.activeSelf) return;
            try { RefreshStations(false); }
            catch (Exception exception) { _open = false; _log.LogWarning("[STATIONS-TAB] Refresh failed; tab closed for this panel session: " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// Clears earlier state first so a repeated BuildTabs does not keep references to objects
        /// from the previous build. Any missing piece throws, which BuildTabsPostfix turns into a
        /// warning and a cleared state.
        /// </summary>
        private static void BuildTab(object gui)
        {
            ClearUiState();
            _gui = gui;
            var buttons = _tabButtonsField?.GetValue(gui) as IList;
            var bodies = _tabBodiesField?.GetValue(gui) as IList;
            var shown = _shownField?.GetValue(gui) as IList;
            var bar = _tabBarField?.GetValue(gui) as Component;
            var body = _bodyField?.GetValue(gui) as Component;
            if (buttons == null || bodies == null || buttons.Count == 0 || bodies.Count == 0 || bar == null || body == null) throw new InvalidOperationException("Solbero tab UI is unavailable.");
            // The index must be valid for both buttons and bodies because the same index picks the
            // button and the body to clone.
            var stockIndex = FindStockIndex(shown, buttons);
            if (stockIndex < 0 || stockIndex >= buttons.Count || stockIndex >= bodies.Count)
            {
                throw new InvalidOperationException("Stock tab/button could not be identified by LabelKey.");
            }
            var stockButton = buttons[stockIndex] as Component;
            var stockBody = bodies[stockIndex] as Component;
            if (stockButton == null || stockBody == null) throw new InvalidOperationException("Stock tab UI is unavailable.");

            // The Stock button is cloned into the tab bar and moved to the slot right after Stock;
            // for example, Stock at sibling index 2 places Stations at 3.
            var tabClone = UnityEngine.Object.Instantiate(stockButton.gameObject, bar.transform);
            tabClone.name = "inn_panel_tab_stations";
            tabClone.transform.SetSiblingIndex(stockButton.transform.GetSiblingIndex() + 1);
            tabClone.SetActive(true);
            _tabButton = tabClone.GetComponent(_buttonType);
            if (_tabButton == null) throw new InvalidOperationException("Cloned Stations tab has no Button component.");
            ResetButtonClick(_tabButton, delegate { OpenStations(gui); });
            SetButtonText(_tabButton, "Stations");
            // Disabled unless the local player passes the strict frithstone management check.
            SetButtonInteractable(_tabButton, CanManageFrith(_frithstoneField?.GetValue(gui)));

            var bodyClone = UnityEngine.Object.Instantiate(stockBody.gameObject, body.transform);
            bodyClone.name = "inn_panel_tab_stations_body";
            bodyClone.SetActive(false);
            while (bodyClone.transform.childCount > 0) UnityEngine.Object.DestroyImmediate(bodyClone.transform.GetChild(0).gameObject);
            _tabBody = bodyClone.transform;

            if (_scrollerMethod == null || _gridMethod == null || _pressMethod == null) throw new InvalidOperationException("Solbero panel scroller/grid/button helpers are unavailable.");
            // The panel helpers are invoked with a null target and return the created containers
            // as plain objects.
            _listParent = _scrollerMethod.Invoke(null, new object[] { bodyClone.transform, 8f });
            if (_noteMethod != null) _noteMethod.Invoke(null, new object[] { _listParent, "Click a station to let Solbero use it or ignore it. Full colour = managed; grey = ignored. Distance is from you." });
            // The 4 and 205 by 58 arguments match the four-column layout and the tile size passed
            // to Press in RebuildRows.
            _gridParent = _gridMethod.Invoke(null, new object[] { _listParent, 4, 205f, 58f });
            if (_gridParent == null) throw new InvalidOperationException("Solbero station grid could not be created.");
            if (_noteMethod != null)
            {
                // Created hidden; RebuildRows shows it only when no tiles result.
                _emptyNote = _noteMethod.Invoke(null, new object[] { _listParent, "No Solbero-operated production stations are currently loaded in this settlement." }) as Component;
                if (_emptyNote != null) _emptyNote.gameObject.SetActive(false);
            }
            VerboseLogBridge.LogVerbose(_log, "[STATIONS-TAB] Added Stations tab beside Stock as a 4-column station grid (stockIndex=" + stockIndex + ", shownTabs=" + buttons.Count + ").");
        }

        /// <summary>
        /// Tries two ways in order. First, each shown tab definition paired by index with a button
        /// is checked for a LabelKey property equal to the Stock key. If none matches, each
        /// button's first child Text is compared with the localized Stock label ignoring case, or
        /// with the literal Stock. Returns -1 when nothing matches, and BuildTab then throws.
        /// </summary>
        private static int FindStockIndex(IList shown, IList buttons)
        {
            if (shown != null)
            {
                // Only indexes present in both lists are checked, so a longer shown list cannot
                // point past the buttons.
                var pairCount = Math.Min(shown.Count, buttons != null ? buttons.Count : 0);
                for (var i = 0; i < pairCount; i++)
                {
                    var definition = shown[i];
                    if (definition == null)
                    {
                        continue;
                    }
                    try
                    {
                        var labelKey = AccessTools
                            .Property(definition.GetType(), "LabelKey")
                            ?.GetValue(definition, null) as string;
                        if (string.Equals(labelKey, "$inn_panel_tab_stock", StringComparison.Ordinal))
                        {
                            return i;
                        }
                    }
                    catch
                    {
                        // Fall through to visible-text matching below.
                    }
                }
            }

            // When localization is unavailable, Localize returns the key unchanged, which leaves
            // the literal Stock comparison as the useful match.
            var expectedLabel = Localize("$inn_panel_tab_stock");
            if (buttons != null)
            {
                for (var i = 0; i < buttons.Count; i++)
                {
                    var button = buttons[i] as Component;
                    if (button == null || _textType == null)
                    {
                        continue;
                    }
                    try
                    {
                        var text = button.GetComponentInChildren(_textType);
                        var visibleLabel = _textType.GetProperty("text")?.GetValue(text, null) as string;
                        if (!string.IsNullOrEmpty(visibleLabel)
                            && (string.Equals(visibleLabel, expectedLabel, StringComparison.CurrentCultureIgnoreCase)
                                || string.Equals(visibleLabel, "Stock", StringComparison.OrdinalIgnoreCase)))
                        {
                            return i;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Refuses to open for a different panel, before the tab exists, or when the local player
        /// cannot manage the frithstone.
        /// </summary>
        private static void OpenStations(object gui)
        {
            if (gui == null || !ReferenceEquals(gui, _gui) || _tabBody == null)
            {
                return;
            }
            if (!CanManageFrith(_frithstoneField?.GetValue(gui))) return;
            var bodies = _tabBodiesField?.GetValue(gui) as IList;
            // Every panel tab body and screen body is hidden, and every panel button unchosen,
            // before the Stations button is marked chosen, so only the Stations body remains
            // visible.
            if (bodies != null) foreach (var raw in bodies) { var c = raw as Component; if (c != null) c.gameObject.SetActive(false); }
            var screens = _screenBodiesField?.GetValue(gui) as IList;
            if (screens != null) foreach (var raw in screens) { var c = raw as Component; if (c != null) c.gameObject.SetActive(false); }
            var buttons = _tabButtonsField?.GetValue(gui) as IList;
            if (buttons != null && _chosenMethod != null) foreach (var raw in buttons) _chosenMethod.Invoke(null, new[] { raw, false });
            if (_chosenMethod != null && _tabButton != null) _chosenMethod.Invoke(null, new[] { _tabButton, true });
            _openField?.SetValue(gui, -1);
            _overField?.SetValue(gui, null);
            _tabBody.gameObject.SetActive(true);
            _open = true;
            // Resetting _nextScan and passing true both force an immediate scan instead of waiting
            // for the one-second throttle.
            _nextScan = 0f;
            RefreshStations(true);
        }

        /// <summary>
        /// Hides the body and unchooses the button but keeps the tiles, so reopening reuses them
        /// unless a scan finds a different station list. The Chosen call is wrapped so an exception
        /// there does not escape into the panel's OpenTab.
        /// </summary>
        private static void HideStations()
        {
            if (_tabBody != null) _tabBody.gameObject.SetActive(false);
            if (_chosenMethod != null && _tabButton != null) { try { _chosenMethod.Invoke(null, new[] { _tabButton, false }); } catch { } }
            _open = false;
        }

        /// <summary>
        /// Returns quietly when the panel has no frithstone. If management is no longer allowed,
        /// the button is disabled and the tab hidden. Otherwise it rescans at most once per second
        /// of unscaled time: a scan at 10.2 sets _nextScan to 11.2, so a refresh at 10.8 only
        /// relabels and repaints existing tiles.
        /// </summary>
        private static void RefreshStations(bool forceScan)
        {
            var frith = _frithstoneField?.GetValue(_gui);
            if (frith == null) return;
            var manageable = CanManageFrith(frith);
            SetButtonInteractable(_tabButton, manageable);
            if (!manageable) { HideStations(); return; }
            if (forceScan || Time.unscaledTime >= _nextScan) { _nextScan = Time.unscaledTime + 1f; Scan(frith); }
            var player = Player.m_localPlayer;
            // Without a local player, distances are measured from the world origin.
            var here = player != null ? player.transform.position : Vector3.zero;
            foreach (var tile in Tiles)
            {
                // Tiles whose view or station has gone since the last scan are skipped rather than
                // removed; the next scan that finds a changed list rebuilds them.
                if (tile == null || tile.View == null || !tile.View.IsValid() || tile.Station == null) continue;
                var name = StationDisplayName(tile.Piece, tile.Station);
                var distance = DistanceXZ(here, tile.Station.transform.position);
                // The label is the display name over the rounded horizontal distance, for example
                // Smelter on one line and 12 m on the next.
                SetButtonText(tile.Button, name + "\n" + distance.ToString("0") + " m");
                // A station counts as enabled, and is drawn in full colour, when it is not
                // ignored.
                var enabled = !BedStationManagementTuning.IsStationIgnored(tile.View);
                var canManage = BedStationManagementTuning.CanLocalPlayerManageStation(tile.View);
                PaintTile(tile, enabled, canManage);
            }
        }

        /// <summary>
        /// Collects the station views the panel should list. For each of the three station types, a
        /// known registry is used when it returns a list; otherwise the whole scene is searched.
        /// Each candidate must be active, resolve to a valid supported station view, have a
        /// player-placed Piece on itself or a parent, and lie within the frithstone's coverage.
        /// </summary>
        private static void Scan(object frith)
        {
            var found = new List<ZNetView>();
            var registered = new HashSet<int>();
            foreach (var type in new[] { typeof(CookingStation), typeof(Smelter), typeof(Fireplace) })
            {
                UnityEngine.Object[] objects = null;
                if (type == typeof(CookingStation))
                {
                    CookingStation[] known;
                    if (PlannerSceneRegistryTuning.TryGetKnownCookingStations(
                        out known)) objects = known;
                }
                else if (type == typeof(Smelter))
                {
                    Smelter[] known;
                    if (PlannerSceneRegistryTuning.TryGetKnownSmelters(
                        out known)) objects = known;
                }
                else
                {
                    Fireplace[] known;
                    if (type == typeof(Fireplace)
                        && PlannerSceneRegistryTuning.TryGetKnownFireplaces(
                        out known)) objects = known;
                }
                // The scene-wide lookup is only the fallback when the registry gives nothing for
                // that type.
                if (objects == null)
                {
                    objects = UnityEngine.Object.FindObjectsByType(
                        type, FindObjectsSortMode.None);
                }
                foreach (var raw in objects)
                {
                    var station = raw as Component;
                    if (station == null || !station.gameObject.activeInHierarchy) continue;
                    // Fireplaces only count when they burn refillable, finite fuel.
                    var fireplace = station as Fireplace;
                    if (fireplace != null && (fireplace.m_infiniteFuel
                        || !fireplace.m_canRefill
                        || fireplace.m_fuelItem == null
                        || fireplace.m_maxFuel <= 0f)) continue;
                    // De-duplicate by the selected piece view so a shared view appears only once.
                    var view = BedStationManagementTuning.GetSupportedStationView(station);
                    if (view == null || !view.IsValid()
                        || !BedStationManagementTuning.IsSupportedStation(view)) continue;
                    var id = view.GetInstanceID();
                    if (!registered.Add(id)) continue;
                    var pieceForCover = station.GetComponent<Piece>();
                    if (pieceForCover == null) pieceForCover = station.GetComponentInParent<Piece>();
                    // FrithCovers returns false when CoversPoint is unbound or throws, so in that
                    // case no station is listed.
                    if (pieceForCover == null
                        || !pieceForCover.IsPlacedByPlayer()
                        || !FrithCovers(frith, station.transform.position)) continue;
                    found.Add(view);
                }
            }
            var player = Player.m_localPlayer;
            var here = player != null ? player.transform.position : Vector3.zero;
            // Sorted by horizontal distance from the player, nearest first.
            found.Sort(delegate (ZNetView a, ZNetView b)
            {
                return DistanceXZ(here, a.transform.position).CompareTo(DistanceXZ(here, b.transform.position));
            });
            // The comparison is by reference and order, so the grid is rebuilt when a station
            // appears or disappears, or when the player moves enough to change the order.
            if (SameViews(found, Visible)) return;
            Visible.Clear();
            Visible.AddRange(found);
            RebuildRows(found);
        }

        /// <summary>
        /// True only when both lists hold the same objects in the same order.
        /// </summary>
        private static bool SameViews(List<ZNetView> first, List<ZNetView> second)
        {
            if (first.Count != second.Count) return false;
            for (var i = 0; i < first.Count; i++) if (!ReferenceEquals(first[i], second[i])) return false;
            return true;
        }
        /// <summary>
        /// Discards all existing grid children and tiles, then creates one Press button per view,
        /// skipping views without a supported station component. Each tile stores the original
        /// colours of its button and icon so PaintTile can grey and restore them.
        /// </summary>
        private static void RebuildRows(List<ZNetView> views)
        {
            var content = _gridParent as Component;
            if (content == null) return;
            // Destroy is deferred, so children are removed by index from the end instead of by
            // looping on childCount.
            for (var i = content.transform.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(content.transform.GetChild(i).gameObject);
            Tiles.Clear();
            foreach (var view in views)
            {
                var station = BedStationManagementTuning.GetSupportedStationComponent(view);
                if (station == null) continue;
                var piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
                var label = StationDisplayName(piece, station);
                var button = _pressMethod.Invoke(null, new object[] { _gridParent, label, 205f, 58f, new Action(delegate
                {
                    // The click flips the ignored request, then repaints at once using wasIgnored
                    // as the new enabled state: a station that was ignored becomes managed and is
                    // drawn in full colour.
                    var wasIgnored = BedStationManagementTuning.IsStationIgnored(view);
                    BedStationManagementTuning.RequestStationIgnored(view, !wasIgnored);
                    // Finds the tile by view in the current Tiles list; no repaint happens if none
                    // matches.
                    var changed = Tiles.FirstOrDefault(t => t != null && ReferenceEquals(t.View, view));
                    if (changed != null)
                    {
                        PaintTile(changed, wasIgnored,
                            BedStationManagementTuning.CanLocalPlayerManageStation(view));
                    }
                }) });
                if (button != null)
                {
                    var tile = new StationTile { View = view, Station = station, Piece = piece,
                        Button = button,
                        ButtonColor = ReadTargetGraphicColor(button, Color.white)
                    };
                    // The icon uses the piece's icon sprite and is skipped when there is no piece
                    // or sprite.
                    tile.Icon = AddButtonIcon(button, piece != null ? piece.m_icon : null);
                    tile.IconColor = ReadGraphicColor(tile.Icon != null ? tile.Icon.GetComponent(_imageType) : null, Color.white);
                    Tiles.Add(tile);
                }
            }
            if (_emptyNote != null) _emptyNote.gameObject.SetActive(Tiles.Count == 0);
        }

        /// <summary>
        /// Adds a 42 by 42 image as the button's first child, anchored to its left edge and 7 units
        /// in. It then stretches the label to fill the button with a left inset of 52, which is 7
        /// plus 42 plus a 3-unit gap. Returns null when there is no sprite or any step throws.
        /// </summary>
        private static GameObject AddButtonIcon(object button, Sprite sprite)
        {
            if (sprite == null || button == null) return null;
            var component = button as Component;
            if (component == null) return null;
            try
            {
                var icon = new GameObject("inn_station_icon", new[] { _rectTransformType, _imageType });
                icon.transform.SetParent(component.transform, false);
                icon.transform.SetSiblingIndex(0);
                var image = icon.GetComponent(_imageType);
                _imageType.GetProperty("sprite")?.SetValue(image, sprite, null);
                _imageType.GetProperty("preserveAspect")?.SetValue(image, true, null);
                // With raycastTarget off, the image does not catch pointer events, so clicks on it
                // still reach the button.
                _imageType.GetProperty("raycastTarget")?.SetValue(image, false, null);
                var rect = icon.transform as RectTransform;
                if (rect != null)
                {
                    rect.anchorMin = new Vector2(0f, 0.5f);
                    rect.anchorMax = new Vector2(0f, 0.5f);
                    rect.pivot = new Vector2(0f, 0.5f);
                    rect.anchoredPosition = new Vector2(7f, 0f);
                    rect.sizeDelta = new Vector2(42f, 42f);
                }
                if (_textType != null)
                {
                    var textComponent = component.GetComponentInChildren(_textType);
                    var textRect = textComponent != null ? textComponent.transform as RectTransform : null;
                    if (textRect != null)
                    {
                        textRect.anchorMin = Vector2.zero;
                        textRect.anchorMax = Vector2.one;
                        textRect.offsetMin = new Vector2(52f, 3f);
                        textRect.offsetMax = new Vector2(-5f, -3f);
                    }
                }
                return icon;
            }
            catch { return null; }
        }

        /// <summary>
        /// Colours always derive from the stored originals, so toggling back and forth never
        /// compounds the greying. Enabled tiles are marked chosen and drawn in their original
        /// colours, while ignored ones get a grey tint that is darker for the icon. Interactivity
        /// follows the separate manage permission.
        /// </summary>
        private static void PaintTile(StationTile tile, bool enabled, bool manageable)
        {
            if (tile == null || tile.Button == null) return;
            if (_chosenMethod != null) { try { _chosenMethod.Invoke(null, new object[] { tile.Button, enabled }); } catch { } }
            var buttonColor = enabled ? tile.ButtonColor : Grey(tile.ButtonColor, 0.48f);
            var iconColor = enabled ? tile.IconColor : Grey(tile.IconColor, 0.36f);
            WriteTargetGraphicColor(tile.Button, buttonColor);
            WriteGraphicColor(tile.Icon != null ? tile.Icon.GetComponent(_imageType) : null, iconColor);
            SetButtonInteractable(tile.Button, manageable);
        }
        /// <summary>
        /// Converts to grey using the 0.299/0.587/0.114 luma weights, then moves 75% of the way
        /// toward the target brightness, keeping alpha. White with brightness 0.48 has luma 1,
        /// giving 1 + (0.48 - 1) * 0.75 = 0.61.
        /// </summary>
        private static Color Grey(Color source, float brightness)
        {
            var luma = source.r * 0.299f + source.g * 0.587f + source.b * 0.114f;
            var value = Mathf.Clamp01(Mathf.Lerp(luma, brightness, 0.75f));
            return new Color(value, value, value, source.a);
        }
        /// <summary>
        /// Reads the button's targetGraphic colour by reflection. Returns the fallback when the
        /// button is not a Component, has no target graphic, or any call throws.
        /// </summary>
        private static Color ReadTargetGraphicColor(object button, Color fallback)
        {
            if (!(button is Component)) return fallback;
            try
            {
                var graphicType = button.GetType();
                var property = graphicType.GetProperty("targetGraphic", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return ReadGraphicColor(property?.GetValue(button, null) as Component, fallback);
            }
            catch { return fallback; }
        }
        /// <summary>
        /// Returns the fallback when there is no component, no readable color property, or the
        /// value is not a Color.
        /// </summary>
        private static Color ReadGraphicColor(Component component, Color fallback)
        {
            if (component == null) return fallback;
            try
            {
                var property = component.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var value = property?.GetValue(component, null);
                return value is Color ? (Color)value : fallback;
            }
            catch { return fallback; }
        }
        /// <summary>
        /// Writing counterpart of ReadTargetGraphicColor; failures are ignored.
        /// </summary>
        private static void WriteTargetGraphicColor(object button, Color value)
        {
            if (button == null) return;
            try
            {
                var graphicType = button.GetType();
                var property = graphicType.GetProperty("targetGraphic", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                WriteGraphicColor(property?.GetValue(button, null) as Component, value);
            }
            catch { }
        }
        private static void WriteGraphicColor(Component component, Color value)
        {
            if (component == null) return;
            try
            {
                var property = component.GetType().GetProperty("color", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                property?.SetValue(component, value, null);
            }
            catch { }
        }

        /// <summary>
        /// Asks the frithstone whether the point is covered, passing 18 as the second argument. A
        /// missing method, an exception or a non-bool result all count as not covered.
        /// </summary>
        private static bool FrithCovers(object frith, Vector3 point)
        {
            if (frith == null || _coversPointMethod == null) return false;
            try { var result = _coversPointMethod.Invoke(frith, new object[] { point, 18f }); return result is bool && (bool)result; }
            catch { return false; }
        }
        /// <summary>
        /// Prefers the piece name, then the object name, then Station. If localization produces
        /// different text, that text is used. Otherwise (Clone) and a leading $ are stripped and
        /// the name is split into words, so an unlocalized smelter(Clone) object name becomes
        /// Smelter.
        /// </summary>
        private static string StationDisplayName(Piece piece, Component station)
        {
            var raw = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : station != null ? station.gameObject.name : "Station";
            var localized = Localize(raw);
            if (!string.IsNullOrEmpty(localized) && !string.Equals(localized, raw, StringComparison.Ordinal)) return localized;
            raw = raw.Replace("(Clone)", string.Empty).Trim();
            if (raw.StartsWith("$", StringComparison.Ordinal)) raw = raw.Substring(1);
            return SplitWords(raw);
        }
        /// <summary>
        /// Returns the input unchanged when it is empty, when localization cannot be bound, or when
        /// the call fails. The instance is re-bound lazily because it may not exist yet when
        /// Initialize runs.
        /// </summary>
        private static string Localize(string text)
        {
            if (string.IsNullOrEmpty(text) || _localizeMethod == null) return text;
            if (_localizationInstance == null) BindLocalization();
            if (_localizationInstance == null) return text;
            try { return _localizeMethod.Invoke(_localizationInstance, new object[] { text }) as string ?? text; }
            catch { return text; }
        }
        /// <summary>
        /// Turns underscores and hyphens into spaces, inserts a space before each capital that does
        /// not follow a space in the input, then capitalises the first letter. For example,
        /// CookingStation becomes Cooking Station. An empty or all-separator input gives Station.
        /// </summary>
        private static string SplitWords(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "Station";
            var output = new StringBuilder(raw.Length + 8);
            for (var i = 0; i < raw.Length; i++)
            {
                var character = raw[i];
                if (character == '_' || character == '-') output.Append(' ');
                else
                {
                    if (i > 0 && char.IsUpper(character) && raw[i - 1] != ' ') output.Append(' ');
                    output.Append(character);
                }
            }
            var result = output.ToString().Trim();
            return result.Length == 0 ? "Station" : char.ToUpperInvariant(result[0]) + result.Substring(1);
        }
        /// <summary>
        /// Horizontal distance only, ignoring height; points 3 apart in x and 4 apart in z give 5.
        /// </summary>
        private static float DistanceXZ(Vector3 a, Vector3 b)
        {
            var dx = a.x - b.x; var dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// The strict frithstone check decides both the tab button state and whether the tab may
        /// open or stay open.
        /// </summary>
        private static bool CanManageFrith(object frith)
        {
            return BedStationManagementTuning.CanLocalPlayerStrictlyManageFrith(
                frith);
        }
        /// <summary>
        /// Sets the interactable property by reflection and ignores a missing property or any
        /// failure.
        /// </summary>
        private static void SetButtonInteractable(object button, bool interactable)
        {
            if (button == null) return;
            try { button.GetType().GetProperty("interactable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.SetValue(button, interactable, null); }
            catch { }
        }
        /// <summary>
        /// Gets the click event from the onClick property or a backing field, removes its
        /// listeners, then adds one that runs the action. The Action is re-created as a delegate of
        /// whatever type AddListener expects, which works because both take no arguments. Throws
        /// when the event or AddListener cannot be found, which aborts BuildTab.
        /// </summary>
        private static void ResetButtonClick(object button, Action action)
        {
            if (button == null) return;
            var type = button.GetType();
            var onClickProperty = type.GetProperty("onClick");
            var onClickField = AccessTools.Field(type, "m_OnClick") ?? AccessTools.Field(type, "onClick");
            var onClick = onClickProperty != null ? onClickProperty.GetValue(button, null) : onClickField != null ? onClickField.GetValue(button) : null;
            if (onClick == null) throw new InvalidOperationException("Button onClick event unavailable.");
            onClick.GetType().GetMethod("RemoveAllListeners", Type.EmptyTypes)?.Invoke(onClick, null);
            var add = onClick.GetType().GetMethods().FirstOrDefault(m => m.Name == "AddListener" && m.GetParameters().Length == 1);
            if (add == null) throw new InvalidOperationException("Button AddListener unavailable.");
            var parameterType = add.GetParameters()[0].ParameterType;
            var listener = Delegate.CreateDelegate(parameterType, action.Target, action.Method);
            add.Invoke(onClick, new object[] { listener });
        }
        /// <summary>
        /// Uses the panel's Say helper when it is bound and succeeds; otherwise writes the text
        /// property of the first child Text component.
        /// </summary>
        private static void SetButtonText(object button, string text)
        {
            if (button == null) return;
            if (_sayButtonMethod != null) { try { _sayButtonMethod.Invoke(null, new object[] { button, text }); return; } catch { } }
            var component = button as Component;
            if (component == null || _textType == null) return;
            var label = component.GetComponentInChildren(_textType);
            var property = _textType.GetProperty("text");
            if (property != null) property.SetValue(label, text, null);
        }
        /// <summary>
        /// Only drops references and resets flags; cloned objects already in the panel are not
        /// destroyed here.
        /// </summary>
        private static void ClearUiState()
        {
            Tiles.Clear(); Visible.Clear();
            _gui = null; _tabButton = null; _tabBody = null; _listParent = null; _gridParent = null; _emptyNote = null; _open = false; _nextScan = 0f;
        }
        /// <summary>
        /// Per-tile references plus the colours read when the button was created, which PaintTile
        /// uses as the full-colour baseline.
        /// </summary>
        private sealed class StationTile
        {
            internal ZNetView View;
            internal Component Station;
            internal Piece Piece;
            internal object Button;
            internal UnityEngine.GameObject Icon;
            internal Color ButtonColor;
            internal Color IconColor;
        }
    }
}
