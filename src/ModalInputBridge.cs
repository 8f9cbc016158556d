/*
 * Blocks game input while a menu is open by patching game methods with Harmony. Every type and
 * member is located by name and accessed through compiled delegates, and a missing one makes
 * construction throw before anything is patched. Open saves the cursor state, opens the gate,
 * disables the current EventSystem's input modules and forces the game's window flags. Each frame,
 * Tick keeps that state until the gate reports input clear after Close, and then Release
 * re-enables the modules and restores the cursor. The static patch methods reach the bridge
 * through the shared _active field.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

// Keeps PEAK's native cursor alive and prevents game input while one explicit
// QuietBadges menu is open.
namespace QuietBadges;

internal sealed class ModalInputBridge : IDisposable
{
    /// <summary>
    /// Harmony patch methods are static, so they find the bridge here; it is set only after every
    /// patch succeeds and cleared in Dispose only if it still refers to this bridge.
    /// </summary>
    private static ModalInputBridge _active;

    private readonly Action<string> _report;
    private readonly Harmony _harmony = new("solvelia.quietbadges.menu-input");
    private readonly ModalInputGate _gate = new();
    /// <summary>
    /// Built once from the reflection lookups so per-frame calls go through compiled delegates
    /// instead of MethodInfo.Invoke.
    /// </summary>
    private readonly Func<object> _gui;
    private readonly Func<object> _eventSystem;
    private readonly Action<object, bool> _setBlocking;
    private readonly Action<object, bool> _setShowing;
    private readonly Func<object, bool> _getShowing;
    private readonly MethodInfo _updateWindows;
    private readonly MethodInfo _deactivateModule;
    private readonly Type _moduleType;
    /// <summary>
    /// A HashSet, so repeated EventPrefix calls for an already handled system skip the module scan
    /// unless a rescan is requested.
    /// </summary>
    private readonly HashSet<Component> _systems = [];
    /// <summary>
    /// Holds only modules this bridge disabled, so Release re-enables those and leaves modules that
    /// were already off untouched.
    /// </summary>
    private readonly List<Behaviour> _modules = [];
    private CursorLockMode _previousLock;
    private bool _previousVisible;
    /// <summary>
    /// True from the Open that began blocking until Release, which restores the saved cursor state
    /// only when this is set.
    /// </summary>
    private bool _ownsCursor;
    /// <summary>
    /// Set by Fail and never cleared, so every later Open throws.
    /// </summary>
    private bool _faulted;

    public ModalInputBridge(Action<string> report)
    {
        _report = report;
        var guiType = RequireType("GUIManager");
        var cursorType = RequireType("CursorHandler");
        var eventSystemType = RequireType("UnityEngine.EventSystems.EventSystem");
        _moduleType = RequireType("UnityEngine.EventSystems.BaseInputModule");
        _gui = StaticGetter(guiType, "instance");
        _eventSystem = StaticGetter(eventSystemType, "current");
        _setBlocking = BoolSetter(guiType, "windowBlockingInput");
        _setShowing = BoolSetter(guiType, "windowShowingCursor");
        _getShowing = BoolGetter(guiType, "windowShowingCursor");
        _updateWindows = RequireVoid(guiType, "UpdateWindowStatus");
        _deactivateModule = RequireVoid(_moduleType, "DeactivateModule");
        var updatePaused = RequireVoid(guiType, "UpdatePaused");
        var updateCursor = RequireVoid(cursorType, "Update");
        var updateEventSystem = RequireVoid(eventSystemType, "Update");
        // Patching starts only after every lookup has succeeded. If a Patch call throws,
        // UnpatchAll with the bridge's own id removes the patches already applied.
        try
        {
        _harmony.Patch(_updateWindows, postfix: Hook(nameof(WindowPostfix), Priority.Last));
        // Priority.First runs these prefixes ahead of other prefixes, so they can skip the original
        // method.
        _harmony.Patch(updatePaused, prefix: Hook(nameof(PausePrefix), Priority.First));
        _harmony.Patch(updateCursor, prefix: Hook(nameof(CursorPrefix), Priority.First));
        _harmony.Patch(updateEventSystem, prefix: Hook(nameof(EventPrefix), Priority.First));
            _active = this;
        }
        catch
        {
            _harmony.UnpatchAll(_harmony.Id);
            throw;
        }
    }

    public bool Blocking => _gate.Blocking;

    public void Open()
    {
        if (_faulted)
        {
            throw new InvalidOperationException("Menu input protection is unavailable. Restart PEAK and check the log.");
        }
        // Saves the cursor only when not already blocking, so a second Open does not overwrite the
        // original state with the menu's unlocked cursor.
        if (!_gate.Blocking)
        {
            _previousLock = Cursor.lockState;
            _previousVisible = Cursor.visible;
            _ownsCursor = true;
        }
        _gate.Open();
        try
        {
            // Unity's overloaded bool test rejects destroyed components as well as null.
            if (_eventSystem() is Component c && c)
            {
                Suspend(c);
            }
            Maintain();
        }
        catch
        {
            // Undoes partial suspension and cursor ownership before passing the failure to the
            // caller.
            Release();
            throw;
        }
    }

    // Input stays blocked after closing until no key has been held for two frames.
    public void Close() => _gate.Close(Time.frameCount);

    /// <summary>
    /// Needs one call per frame. While the menu is open the gate never releases, so only Maintain
    /// runs. Exceptions go to Fail, which releases input and marks the bridge faulted instead of
    /// throwing.
    /// </summary>
    public void Tick()
    {
        if (!Blocking) return;
        try
        {
            if (_gate.Tick(Time.frameCount, !_gate.IsOpen && UnityInput.Current.anyKey))
            {
                Release();
            }
            else
            {
                Maintain();
            }
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    public void MaintainCursor()
    {
        // Does nothing while the application lacks focus.
        if (!Blocking || !Application.isFocused) return;
        if (Cursor.lockState != CursorLockMode.None) Cursor.lockState = CursorLockMode.None;
        if (!Cursor.visible) Cursor.visible = true;
    }

    private void Maintain()
    {
        var gui = _gui();
        if (Alive(gui))
        {
            SetWindowFlags(gui);
        }
        MaintainCursor();
    }

    private void SetWindowFlags(object gui)
    {
        _setBlocking(gui, true);
        _setShowing(gui, true);
    }

    private void Suspend(Component system, bool rescan = false)
    {
        // Add returns false for a known system, and then only a rescan looks again for modules
        // enabled since.
        if (!_systems.Add(system) && !rescan) return;
        foreach (var component in system.GetComponents(_moduleType))
        {
            if (component is not Behaviour module || !module || !module.enabled) continue;
            if (!_modules.Contains(module)) _modules.Add(module);
            // Calls DeactivateModule before disabling the module.
            _deactivateModule.Invoke(module, null);
            module.enabled = false;
        }
    }

    /// <summary>
    /// Rescans each system first, so modules enabled while blocked are collected too, then clears
    /// the gate and re-enables every collected module. Each step runs through TryCleanup so one
    /// failure does not stop the rest.
    /// </summary>
    public void Release()
    {
        foreach (var system in _systems)
        {
            if (!system)
            {
                continue;
            }
            TryCleanup(() => Suspend(system, true));
        }
        _gate.Reset();
        foreach (var module in _modules)
        {
            if (!module)
            {
                continue;
            }
            TryCleanup(() => _deactivateModule.Invoke(module, null));
            TryCleanup(() => module.enabled = true);
        }
        _modules.Clear();
        _systems.Clear();
        if (!_ownsCursor)
        {
            return;
        }
        _ownsCursor = false;
        try
        {
            var gui = _gui();
            var showing = false;
            if (Alive(gui))
            {
                // With the gate cleared, WindowPostfix no longer forces the flags, so this
                // recomputes whether a game window still wants the cursor. If none does, a cursor
                // saved as locked and hidden is locked and hidden again.
                _updateWindows.Invoke(gui, null);
                showing = _getShowing(gui);
            }
            if (Application.isFocused)
            {
                Cursor.lockState = showing ? CursorLockMode.None : _previousLock;
                Cursor.visible = showing || _previousVisible;
            }
        }
        catch (Exception ex)
        {
            // Falls back to the saved cursor state when the window status cannot be read.
            if (Application.isFocused)
            {
                Cursor.lockState = _previousLock;
                Cursor.visible = _previousVisible;
            }
            _report("Cursor restore: " + ex.GetBaseException().Message);
        }
    }

    private void TryCleanup(Action action)
    {
        try { action(); } catch (Exception ex) { _report("Input cleanup: " + ex.GetBaseException().Message); }
    }

    private void Fail(Exception ex)
    {
        _faulted = true;
        Release();
        _report("Menu closed because input protection failed: " + ex.GetBaseException().Message);
    }

    private static void WindowPostfix(object __instance)
    {
        var bridge = _active;
        if (bridge == null || !bridge.Blocking) return;
        try
        {
            bridge.SetWindowFlags(__instance);
        }
        catch (Exception ex)
        {
            bridge.Fail(ex);
        }
    }

    /// <summary>
    /// Returning false while blocking skips the original UpdatePaused.
    /// </summary>
    private static bool PausePrefix() => _active == null || !_active.Blocking;

    /// <summary>
    /// Replaces the cursor handler's update with MaintainCursor while blocking.
    /// </summary>
    private static bool CursorPrefix()
    {
        if (_active == null || !_active.Blocking) return true;
        _active.MaintainCursor();
        return false;
    }

    /// <summary>
    /// Skips EventSystem.Update while blocking and suspends any event system that reaches it,
    /// including ones that were not current at Open. It still returns false after a failure.
    /// </summary>
    private static bool EventPrefix(Component __instance)
    {
        var bridge = _active;
        if (bridge == null || !bridge.Blocking) return true;
        try
        {
            bridge.Suspend(__instance);
        }
        catch (Exception ex)
        {
            bridge.Fail(ex);
        }
        return false;
    }

    public void Dispose()
    {
        // Releases before unpatching so modules and cursor are restored.
        Release();
        if (_active == this) _active = null;
        _harmony.UnpatchAll(_harmony.Id);
    }

    /// <summary>
    /// Unity objects use the overloaded destroyed check, and other objects only a null check.
    /// </summary>
    private static bool Alive(object obj) => obj != null && (!(obj is UnityEngine.Object u) || u);

    private static Type RequireType(string name) =>
        AccessTools.TypeByName(name) ?? throw new NotSupportedException("Menu input API missing: " + name);

    /// <summary>
    /// Accepts only an instance, parameterless, void method.
    /// </summary>
    private static MethodInfo RequireVoid(Type type, string name)
    {
        var method = AccessTools.Method(type, name, Type.EmptyTypes);
        if (method == null || method.IsStatic || method.ReturnType != typeof(void))
            throw new NotSupportedException(type.Name + "." + name + "() has changed.");
        return method;
    }

    private static HarmonyMethod Hook(string name, int priority) =>
        new(AccessTools.Method(typeof(ModalInputBridge), name)) { priority = priority };

    /// <summary>
    /// Tries a static field first, then a static property getter, and boxes the result to object.
    /// </summary>
    private static Func<object> StaticGetter(Type type, string name)
    {
        var field = AccessTools.Field(type, name);
        Expression body;
        if (field != null && field.IsStatic)
        {
            body = Expression.Field(null, field);
        }
        else
        {
            var getter = AccessTools.PropertyGetter(type, name);
            if (getter == null || !getter.IsStatic) throw new NotSupportedException(type.Name + "." + name + " is unavailable.");
            body = Expression.Call(getter);
        }
        return Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile();
    }

    private static Action<object, bool> BoolSetter(Type type, string name)
    {
        var setter = AccessTools.PropertySetter(type, name);
        // Requires an instance setter taking one bool, and the compiled delegate casts the object
        // argument to the declaring type.
        if (setter == null || setter.IsStatic || setter.GetParameters().Length != 1 || setter.GetParameters()[0].ParameterType != typeof(bool))
            throw new NotSupportedException(type.Name + "." + name + " setter has changed.");
        var target = Expression.Parameter(typeof(object));
        var value = Expression.Parameter(typeof(bool));
        return Expression.Lambda<Action<object, bool>>(Expression.Call(Expression.Convert(target, type), setter, value), target, value).Compile();
    }

    private static Func<object, bool> BoolGetter(Type type, string name)
    {
        var getter = AccessTools.PropertyGetter(type, name);
        if (getter == null || getter.IsStatic || getter.ReturnType != typeof(bool))
            throw new NotSupportedException(type.Name + "." + name + " getter has changed.");
        var target = Expression.Parameter(typeof(object));
        return Expression.Lambda<Func<object, bool>>(Expression.Call(Expression.Convert(target, type), getter), target).Compile();
    }
}
