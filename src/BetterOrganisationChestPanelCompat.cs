/*
 * Hooks another assembly's chest-rules panel through Harmony so that, for a chest that
 * BetterOrganisationRules.IsManaged reports as managed, the panel's material picker is hidden and
 * a note plus a shortcut button to the storage-rules editor take its place. Install resolves the
 * panel's methods and private fields by reflection once and caches them in static fields that
 * every later patch reads. Open and Refresh are wrapped so the thread-static InPanelRead flag is
 * set for the call, then Apply adjusts the layout. BuildChoices and Populate are skipped for
 * managed chests. The button's Click closes the panel first, then opens the editor for its stored
 * container.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GalmeRex;

/// <summary>
/// Component added to the cloned shortcut button; Apply rewrites Target and SolberoPanel on every
/// pass, so Click acts on the chest the panel currently shows.
/// </summary>
internal sealed class BetterOrganisationEditorButtonAction : MonoBehaviour
{
    internal Container Target;
    internal object SolberoPanel;

    /// <summary>
    /// Runs through the delegate added to the cloned button's onClick. Each call returns quietly
    /// when its argument is null.
    /// </summary>
    public void Click()
    {
        BetterOrganisationChestPanelCompat.CloseSolberoPanel(SolberoPanel);
        BetterOrganisationChestPanelCompat.OpenBetterOrganisationEditor(Target);
    }
}

/// <summary>
/// Compatibility for Solbero's chest-rules panel (Solbero.ChestSortPanel).
///
/// This adapter patches only its Open/Refresh/BuildChoices/Populate methods.
/// A Better-Organisation-managed chest keeps its intake/private controls,
/// while Solbero's material picker (Search plus material rows) is hidden
/// and replaced by a shortcut to the Better Organisation storage-rules
/// editor. A normal Solbero chest is untouched.
/// </summary>
internal static class BetterOrganisationChestPanelCompat
{
    private const BindingFlags InstanceAny = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    private const BindingFlags StaticAny = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private const string CompatObjectName = "pho_bo_compat_note";
    private const string CompatButtonObjectName = "pho_bo_compat_button";
    private const string CompatText = "Override: Storage Rules managed by Better Organisation";
    private const string CompatButtonText = "Open Better Organisation";
    /// <summary>
    /// Thread-static, so the flag set by the Open/Refresh prefix is seen only on the thread running
    /// that call; it is exposed through InPanelRead.
    /// </summary>
    [ThreadStatic] private static bool _inPanelRead;
    private static bool _installed;
    /// <summary>
    /// Limits the missing-binding warning to one per process, shared by both failure paths in
    /// Install.
    /// </summary>
    private static bool _reportedMissing;
    private static bool _reportedSuppression;
    /// <summary>
    /// Filled by Install. Only _container, _picking, _column and _mineHelp are required; every use
    /// of the others is null-guarded.
    /// </summary>
    private static FieldInfo _container, _picking, _column, _grid, _choices, _mineHelp, _origin, _byHand, _slack, _remeasureFlag;
    private static MethodInfo _remeasure;
    private static MethodInfo _resize;
    /// <summary>
    /// When _boUiInstance or _boToggleEditor is null the shortcut button is never created and
    /// OpenBetterOrganisationEditor returns at once.
    /// </summary>
    private static PropertyInfo _boUiInstance;
    private static PropertyInfo _boGui;
    private static MethodInfo _boToggleEditor;

    internal static bool InPanelRead => _inPanelRead;

    /// <summary>
    /// Returns true once patches are in place, and later calls return true without patching again.
    /// A false result leaves _installed unset, so a later call tries again.
    /// </summary>
    internal static bool Install(Harmony harmony)
    {
        if (_installed)
            return true;
        if (!BetterOrganisationRules.IsAvailable)
            return false;

        // Assemblies are matched by simple name, ignoring case; the first match wins.
        var solbero = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "Solbero", StringComparison.OrdinalIgnoreCase));
        var panelType = solbero?.GetType("Solbero.ChestSortPanel", false);
        if (panelType is null)
        {
            // The warning is logged only when Solbero is loaded but the panel type is missing.
            // The mod being absent is silent.
            if (!_reportedMissing && solbero is not null)
            {
                _reportedMissing = true;
                BetterOrganisationIntegration.Log.LogWarning(
                    "[BO UI] Solbero.ChestSortPanel was not found; " +
                    "chest-rules picker suppression is unavailable.");
            }
            return false;
        }

        // Overloads are chosen by exact signature: Open(Container) and a parameterless Refresh.
        var open = panelType.GetMethod("Open", InstanceAny, null, new[] { typeof(Container) }, null);
        var refresh = panelType.GetMethod("Refresh", InstanceAny, null, Type.EmptyTypes, null);
        // Matched by name, two parameters and a first parameter accepting a Container, because
        // BuildChoicesPrefix binds that first argument positionally as __0.
        var build = panelType.GetMethods(StaticAny)
            .FirstOrDefault(m => m.Name == "BuildChoices" &&
                                 m.GetParameters() is { Length: 2 } p &&
                                 typeof(Container).IsAssignableFrom(p[0].ParameterType));
        var populate = panelType.GetMethods(InstanceAny)
            .FirstOrDefault(m => m.Name == "Populate" && m.GetParameters().Length == 1 && m.ReturnType == typeof(void));

        _container = panelType.GetField("_container", InstanceAny);
        _picking = panelType.GetField("_picking", InstanceAny);
        _column = panelType.GetField("_column", InstanceAny);
        _grid = panelType.GetField("_grid", InstanceAny);
        _choices = panelType.GetField("_choices", InstanceAny);
        _mineHelp = panelType.GetField("_mineHelp", InstanceAny);
        _origin = panelType.GetField("_origin", InstanceAny);
        _byHand = panelType.GetField("_byHand", InstanceAny);
        _slack = panelType.GetField("_slack", InstanceAny);
        _remeasureFlag = panelType.GetField("_remeasure", InstanceAny);
        _remeasure = panelType.GetMethod("Remeasure", InstanceAny, null, Type.EmptyTypes, null);
        _resize = panelType.GetMethod("Resize", InstanceAny, null, Type.EmptyTypes, null);
        // The editor's UI type lives in a separate assembly; not finding it only disables the
        // shortcut button.
        var boAssembly = AppDomain.CurrentDomain.GetAssemblies()
            .FirstOrDefault(a => string.Equals(a.GetName().Name, "ChestCategories", StringComparison.OrdinalIgnoreCase));
        var boUi = boAssembly?.GetType("ChestCategories.UI.ModUi", false);
        _boUiInstance = boUi?.GetProperty("Instance", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        _boGui = boUi?.GetProperty("Gui", InstanceAny);
        _boToggleEditor = boUi?.GetMethod("ToggleEditor", InstanceAny, null, new[] { typeof(Container) }, null);
        // Exactly these eight handles are required; the rest degrade to skipped steps.
        if (open is null || refresh is null || build is null || populate is null ||
            _container is null || _picking is null || _column is null || _mineHelp is null)
        {
            if (!_reportedMissing)
            {
                _reportedMissing = true;
                BetterOrganisationIntegration.Log.LogWarning(
                    "[BO UI] Solbero 0.1.9 chest-rules panel binding incomplete: " +
                    $"Open={open is not null} Refresh={refresh is not null} BuildChoices={build is not null} " +
                    $"Populate={populate is not null} container={_container is not null} picking={_picking is not null} " +
                    $"column={_column is not null} mineHelp={_mineHelp is not null}.");
            }
            return false;
        }

        // Open and Refresh share the same three patches. The finalizer clears the flag when the
        // original throws, which the postfix alone would not do.
        var before = new HarmonyMethod(typeof(BetterOrganisationChestPanelCompat),
            nameof(PanelScopePrefix));
        var after = new HarmonyMethod(typeof(BetterOrganisationChestPanelCompat),
            nameof(PanelScopePostfix));
        var finalizer = new HarmonyMethod(typeof(BetterOrganisationChestPanelCompat),
            nameof(PanelScopeFinalizer));
        harmony.Patch(open, prefix: before, postfix: after, finalizer: finalizer);
        harmony.Patch(refresh, prefix: before, postfix: after, finalizer: finalizer);
        harmony.Patch(build, prefix: new HarmonyMethod(typeof(BetterOrganisationChestPanelCompat),
            nameof(BuildChoicesPrefix)));
        harmony.Patch(populate, prefix: new HarmonyMethod(typeof(BetterOrganisationChestPanelCompat),
            nameof(PopulatePrefix)));
        _installed = true;
        VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
            "[BO UI] Bound Solbero.ChestSortPanel Open/Refresh/BuildChoices/Populate.");
        VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
            "[BO UI] BO-managed Solbero chest-rules panels keep intake/private controls and replace only the material picker with a Better Organisation storage-rules shortcut.");
        // A missing shortcut is only a warning; Install still reports success.
        if (_boUiInstance is not null && _boToggleEditor is not null)
            VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
                "[BO UI] Better Organisation category editor shortcut bound.");
        else
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Better Organisation category editor shortcut was not found; the compatibility heading will still be shown.");
        return true;
    }

    private static void PanelScopePrefix() => _inPanelRead = true;
    /// <summary>
    /// The flag is cleared before Apply, so code running during Apply, including the reflected
    /// Remeasure and Resize calls, sees InPanelRead as false.
    /// </summary>
    private static void PanelScopePostfix(object __instance)
    {
        _inPanelRead = false;
        Apply(__instance);
    }
    /// <summary>
    /// Runs on success and failure; returning __exception passes any exception on unchanged, and it
    /// is null when none occurred.
    /// </summary>
    private static Exception PanelScopeFinalizer(Exception __exception)
    {
        _inPanelRead = false;
        return __exception;
    }

    /// <summary>
    /// Returning false skips the original for managed chests, and the caller receives the return
    /// type's default value.
    /// </summary>
    private static bool BuildChoicesPrefix(Container __0) => !BetterOrganisationRules.IsManaged(__0);

    /// <summary>
    /// For a managed chest the original is skipped and any existing rows are cleared instead.
    /// </summary>
    private static bool PopulatePrefix(object __instance)
    {
        if (!BetterOrganisationRules.IsManaged(GetContainer(__instance)))
            return true;
        ClearPickerRows(__instance);
        return false;
    }

    /// <summary>
    /// Any reflection failure yields null rather than throwing. _container is non-null here because
    /// Install refuses to patch without it.
    /// </summary>
    private static Container? GetContainer(object? panel)
    {
        try { return panel is null ? null : _container!.GetValue(panel) as Container; }
        catch { return null; }
    }

    /// <summary>
    /// Children are destroyed from last to first so each index stays valid. Failures are logged,
    /// not thrown.
    /// </summary>
    private static void ClearPickerRows(object panel)
    {
        try
        {
            var grid = _grid?.GetValue(panel) as RectTransform;
            if (grid != null)
                for (var i = grid.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(grid.GetChild(i).gameObject);
            if (_choices?.GetValue(panel) is System.Collections.IList choices)
                choices.Clear();
        }
        catch (Exception e)
        {
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Could not clear Solbero's old material rows: " +
                BetterOrganisationIntegration.Root(e));
        }
    }

    /// <summary>
    /// Repeatable: note and button are found again by object name under the column, and changed
    /// records whether visibility or order actually moved. Example: a second Refresh on the same
    /// managed chest finds both objects active and in place, leaves changed false, and skips the
    /// re-measure.
    /// </summary>
    private static void Apply(object? panel)
    {
        if (panel is null)
            return;
        try
        {
            var managed = BetterOrganisationRules.IsManaged(GetContainer(panel));
            var picking = _picking!.GetValue(panel) as RectTransform;
            var column = _column!.GetValue(panel) as RectTransform;
            // Without the picker or the column there is nothing to hide or anchor to, so the panel
            // is left as is.
            if (picking == null || column == null)
                return;
            var note = FindCompatObject(column, CompatObjectName);
            var boButton = FindCompatObject(column, CompatButtonObjectName);
            var changed = false;
            if (managed)
            {
                if (picking.gameObject.activeSelf)
                {
                    picking.gameObject.SetActive(false);
                    changed = true;
                }
                // Created once per column; a null result, when no template could be cloned, leaves
                // changed untouched.
                if (note is null)
                {
                    note = CreateCompatNote(panel, column, picking);
                    changed |= note != null;
                }
                if (boButton is null && _boUiInstance is not null && _boToggleEditor is not null)
                {
                    boButton = CreateCompatButton(panel, column, picking, GetContainer(panel)!);
                    changed |= boButton != null;
                }
                if (note is not null)
                {
                    if (!note.activeSelf) { note.SetActive(true); changed = true; }
                    // The note stands before the hidden picker, so it appears where Search and the
                    // material rows were; only a note found after the picker is moved.
                    var index = picking.GetSiblingIndex();
                    if (note.transform.GetSiblingIndex() > index)
                    {
                        note.transform.SetSiblingIndex(index);
                        changed = true;
                    }
                }
                if (boButton is not null)
                {
                    // Rewritten on every pass so a reused button follows the panel's current
                    // container.
                    var action = boButton.GetComponent<BetterOrganisationEditorButtonAction>();
                    if (action != null)
                    {
                        action.Target = GetContainer(panel);
                        action.SolberoPanel = panel;
                    }
                    if (!boButton.activeSelf) { boButton.SetActive(true); changed = true; }
                    // The button goes right after the note, clamped to the last child index; with
                    // no note it takes the picker's slot. Example: note at 3 among 6 children
                    // gives target 4; a note that is the last child at 5 gives min(6, 5) = 5.
                    var target = note != null
                        ? Math.Min(note.transform.GetSiblingIndex() + 1, Math.Max(0, column.childCount - 1))
                        : picking.GetSiblingIndex();
                    if (boButton.transform.GetSiblingIndex() != target)
                    {
                        boButton.transform.SetSiblingIndex(target);
                        changed = true;
                    }
                }
                // Rows are cleared on every managed pass, and the _slack object's flexibleHeight
                // is set to 1.
                ClearPickerRows(panel);
                SetSlackFlexible(panel, 1f);
                if (!_reportedSuppression)
                {
                    _reportedSuppression = true;
                    VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
                        "[BO UI] Suppressed the Solbero chest-rules Search/material list for a Better Organisation-managed chest.");
                }
            }
            else
            {
                // For an unmanaged chest only the added note and button are hidden.
                if (note is not null && note.activeSelf) { note.SetActive(false); changed = true; }
                if (boButton is not null && boButton.activeSelf) { boButton.SetActive(false); changed = true; }
            }
            // A change sets the panel's _remeasure flag, then calls Remeasure and Resize when they
            // were found.
            if (changed)
            {
                if (_remeasureFlag is not null) _remeasureFlag.SetValue(panel, true);
                _remeasure?.Invoke(panel, null);
                _resize?.Invoke(panel, null);
            }
        }
        catch (Exception e)
        {
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Could not apply chest-rules material-picker compatibility layout: " +
                BetterOrganisationIntegration.Root(e));
        }
    }

    /// <summary>
    /// Searches direct children only; the first name match wins.
    /// </summary>
    private static GameObject? FindCompatObject(RectTransform column, string name)
    {
        for (var i = 0; i < column.childCount; i++)
        {
            var child = column.GetChild(i);
            if (child != null && child.gameObject != null && child.gameObject.name == name)
                return child.gameObject;
        }
        return null;
    }

    /// <summary>
    /// Clones _origin, falling back to _mineHelp, as the note. Unity's overloaded null check also
    /// catches destroyed objects.
    /// </summary>
    private static GameObject? CreateCompatNote(object panel, RectTransform column, RectTransform picking)
    {
        var origin = _origin?.GetValue(panel) as Component;
        if (origin == null || origin.gameObject == null)
            origin = _mineHelp?.GetValue(panel) as Component;
        if (origin == null || origin.gameObject == null)
            return null;
        var compat = UnityEngine.Object.Instantiate(origin.gameObject);
        compat.name = CompatObjectName;
        compat.transform.SetParent(column, false);
        compat.transform.SetSiblingIndex(picking.GetSiblingIndex());
        // The text component is fetched by the template's own type, so the text and font size go
        // to the same kind of component that was cloned.
        var text = compat.GetComponent(origin.GetType()) as Component;
        SetText(text, CompatText);
        SetNumericProperty(text, "fontSize", 20);
        compat.SetActive(true);
        return compat;
    }

    /// <summary>
    /// Clones the _byHand control and redirects its click to
    /// BetterOrganisationEditorButtonAction.Click. Any missing piece destroys the clone and returns
    /// null, so Apply simply has no button.
    /// </summary>
    private static GameObject? CreateCompatButton(object panel, RectTransform column, RectTransform picking, Container container)
    {
        var template = _byHand?.GetValue(panel) as Component;
        if (template == null || template.gameObject == null)
            return null;
        var button = UnityEngine.Object.Instantiate(template.gameObject);
        button.name = CompatButtonObjectName;
        button.transform.SetParent(column, false);
        button.transform.SetSiblingIndex(picking.GetSiblingIndex());
        SetFirstChildText(button, CompatButtonText);
        var solberoButton = button.GetComponent(template.GetType()) as Component;
        // onClick is read by reflection, so any button component exposing an onClick property
        // works.
        var onClick = solberoButton?.GetType().GetProperty("onClick", InstanceAny)?.GetValue(solberoButton, null);
        if (onClick is null)
        {
            UnityEngine.Object.Destroy(button);
            return null;
        }
        // If RemoveAllListeners is not found, the clone keeps whatever listeners it already had.
        onClick.GetType().GetMethod("RemoveAllListeners", InstanceAny, null, Type.EmptyTypes, null)?.Invoke(onClick, null);

        var action = button.AddComponent<BetterOrganisationEditorButtonAction>();
        action.Target = container;
        action.SolberoPanel = panel;
        var clickMethod = typeof(BetterOrganisationEditorButtonAction).GetMethod(nameof(BetterOrganisationEditorButtonAction.Click), InstanceAny);
        var addListener = onClick.GetType().GetMethods(InstanceAny)
            .FirstOrDefault(m => m.Name == "AddListener" && m.GetParameters().Length == 1);
        if (clickMethod is null || addListener is null)
        {
            UnityEngine.Object.Destroy(button);
            return null;
        }
        // Binds Click to this action instance as a delegate of AddListener's parameter type, so
        // that event type needs no compile-time reference.
        var listener = Delegate.CreateDelegate(addListener.GetParameters()[0].ParameterType, action, clickMethod);
        addListener.Invoke(onClick, new object[] { listener });
        button.SetActive(true);
        return button;
    }

    /// <summary>
    /// Stops at the first component, in GetComponentsInChildren order including inactive children,
    /// whose string text property accepted the value.
    /// </summary>
    private static void SetFirstChildText(GameObject root, string value)
    {
        if (root == null)
            return;
        var components = root.GetComponentsInChildren<Component>(true);
        foreach (var component in components)
            if (SetText(component, value))
                return;
    }

    /// <summary>
    /// True only when a writable string property named text was set; reflection errors give false.
    /// </summary>
    private static bool SetText(Component? component, string value)
    {
        if (component == null)
            return false;
        try
        {
            var property = component.GetType().GetProperty("text", InstanceAny);
            if (property is null || !property.CanWrite || property.PropertyType != typeof(string))
                return false;
            property.SetValue(component, value, null);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes only int or float properties; other types and errors are ignored.
    /// </summary>
    private static void SetNumericProperty(Component? component, string name, int value)
    {
        if (component == null)
            return;
        try
        {
            var property = component.GetType().GetProperty(name, InstanceAny);
            if (property is null || !property.CanWrite)
                return;
            if (property.PropertyType == typeof(int))
                property.SetValue(component, value, null);
            else if (property.PropertyType == typeof(float))
                property.SetValue(component, (float)value, null);
        }
        catch { }
    }

    /// <summary>
    /// Tries a parameterless void Close, Hide or Dismiss method (whichever reflection returns
    /// first), then the named fields, then the panel's own GameObject. A warning is logged only
    /// when all of these fail.
    /// </summary>
    internal static void CloseSolberoPanel(object? panel)
    {
        if (panel is null)
            return;
        try
        {
            var type = panel.GetType();
            var close = type.GetMethods(InstanceAny)
                .FirstOrDefault(m => (m.Name == "Close" || m.Name == "Hide" || m.Name == "Dismiss") &&
                                     m.GetParameters().Length == 0 && m.ReturnType == typeof(void));
            if (close is not null)
            {
                close.Invoke(panel, null);
                VerboseLogBridge.LogVerbose(
                    BetterOrganisationIntegration.Log,
                    "[BO UI] Closed Solbero chest-rules panel before opening Better Organisation.");
                return;
            }

            // Tried in this order; a field that is absent or holds something else moves on to the
            // next name.
            foreach (var fieldName in new[] { "m_panel", "_panel", "_root", "m_root" })
            {
                var value = type.GetField(fieldName, InstanceAny)?.GetValue(panel);
                if (value is GameObject go)
                {
                    go.SetActive(false);
                    VerboseLogBridge.LogVerbose(
                        BetterOrganisationIntegration.Log,
                        "[BO UI] Closed Solbero chest-rules panel before opening Better Organisation.");
                    return;
                }
                if (value is Component component && component.gameObject != null)
                {
                    component.gameObject.SetActive(false);
                    VerboseLogBridge.LogVerbose(
                        BetterOrganisationIntegration.Log,
                        "[BO UI] Closed Solbero chest-rules panel before opening Better Organisation.");
                    return;
                }
            }
            if (panel is Component panelComponent && panelComponent.gameObject != null)
            {
                panelComponent.gameObject.SetActive(false);
                VerboseLogBridge.LogVerbose(
                    BetterOrganisationIntegration.Log,
                    "[BO UI] Closed Solbero chest-rules panel before opening Better Organisation.");
                return;
            }
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Could not find Solbero's panel root to close it.");
        }
        catch (Exception e)
        {
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Could not close Solbero chest-rules panel: " +
                BetterOrganisationIntegration.Root(e));
        }
    }

    /// <summary>
    /// Gets the editor UI singleton, shows its GUI when the inventory GUI is not visible, then
    /// toggles the editor for this chest.
    /// </summary>
    internal static void OpenBetterOrganisationEditor(Container? container)
    {
        if (container == null || _boUiInstance is null || _boToggleEditor is null)
            return;
        try
        {
            var ui = _boUiInstance.GetValue(null, null);
            if (ui is null)
            {
                BetterOrganisationIntegration.Log.LogWarning(
                    "[BO UI] Better Organisation UI is not ready yet.");
                return;
            }
            var visible = false;
            // If IsVisible is not found, visible stays false and Show is always attempted.
            var solberoVisibility = typeof(InventoryGui).GetMethod(
                "IsVisible", BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic, null,
                Type.EmptyTypes, null);
            if (solberoVisibility is not null)
                visible = (bool)solberoVisibility.Invoke(null, null)!;
            if (!visible)
            {
                var gui = _boGui?.GetValue(ui, null);
                var show = gui?.GetType().GetMethod("Show", InstanceAny, null,
                    new[] { typeof(Container), typeof(int) }, null);
                // Show(Container, int) gets a null container and 1; a missing Gui or Show is
                // skipped and the toggle still runs.
                show?.Invoke(gui, new object?[] { null, 1 });
            }
            _boToggleEditor.Invoke(ui, new object[] { container });
            VerboseLogBridge.LogVerbose(BetterOrganisationIntegration.Log,
                "[BO UI] Opened Better Organisation storage rules for the current chest.");
        }
        catch (Exception e)
        {
            BetterOrganisationIntegration.Log.LogWarning(
                "[BO UI] Could not open Better Organisation storage rules: " +
                BetterOrganisationIntegration.Root(e));
        }
    }

    /// <summary>
    /// Sets flexibleHeight on whatever _slack holds, if it has that property; a wrong property type
    /// or any other failure is ignored.
    /// </summary>
    private static void SetSlackFlexible(object panel, float value)
    {
        try
        {
            if (_slack?.GetValue(panel) is not { } slack)
                return;
            var flexible = slack.GetType().GetProperty("flexibleHeight", InstanceAny);
            flexible?.SetValue(slack, value, null);
        }
        catch { }
    }
}
