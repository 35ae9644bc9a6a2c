/*
 * Uses Harmony patches so that a servo lock request can succeed even when the game's own lock
 * attempt fails, and keeps the lock toggle clickable in flight. Bootstrap runs once at the main
 * menu, loads Settings and patches every patch class in this assembly. The EngageServoLock postfix
 * calls LockTools.ApplyLock only when the stock call returned false. The UpdatePAWUI postfixes
 * call LockTools.EnableLockField in the Flight scene only. Settings are static flags read lazily
 * from a config node, and LockTools caches the reflected members it uses in static fields.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Expansions.Serenity;

namespace ZZServoForceLock
{
    /// <summary>
    /// ZZServoForceLock
    ///
    /// # PURPOSE
    /// Lets robotic servos (BaseServo and its hinge / piston / rotation / rotor
    /// subclasses) be locked while they are moving.
    ///
    /// # PATCH APPROACH
    /// - EngageServoLock (BaseServo, postfix): when the normal lock fails, set the
    ///   `servoIsLocked` field and apply it with ModifyLocked().
    /// - UpdatePAWUI (5 classes, postfix at UI_Scene.Flight only): re-enable
    ///   the `servoIsLocked` field's guiInteractable so the Lock button
    ///   stays usable during flight motion.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class Bootstrap : MonoBehaviour
    {
        /// <summary>
        /// Static, so the guard covers every Bootstrap instance: patches are applied at most once
        /// per process.
        /// </summary>
        static bool applied;

        void Awake()
        {
            if (applied) return;
            applied = true;
            // Settings are loaded before patching so that the log line below reports the
            // configured value rather than the default.
            Settings.EnsureLoaded();
            try
            {
                Harmony harmony = new Harmony("zz.servoforcelock");
                // PatchAll applies every [HarmonyPatch] class in this assembly, which is the six
                // patch classes below.
                harmony.PatchAll(typeof(Bootstrap).Assembly);
                Debug.Log("[ZZServoForceLock] patched. allowLockWhileMoving="
                          + Settings.AllowLockWhileMoving);
            }
            catch (Exception ex)
            {
                // The failure is logged but not rethrown, and applied stays true, so patching is
                // not retried.
                Debug.LogError("[ZZServoForceLock] failed to apply Harmony patches: " + ex);
            }
        }
    }

    // ----- settings ------------------------------------------------------

    static class Settings
    {
        /// <summary>
        /// Set before reading, so a missing or broken config is not read again and the defaults
        /// below stay in effect.
        /// </summary>
        static bool loaded;
        public static bool AllowLockWhileMoving = true;
        public static bool Verbose = false;

        public static void EnsureLoaded()
        {
            if (loaded) return;
            loaded = true;
            try
            {
                // Only the first ZZ_SERVO_FORCE_LOCK node is used.
                ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("ZZ_SERVO_FORCE_LOCK");
                if (nodes == null || nodes.Length == 0) return;
                ConfigNode n = nodes[0];
                bool b = false;
                // Each flag is assigned only when its key is found and parses, so an absent key
                // keeps its default.
                if (n.TryGetValue("allowLockWhileMoving", ref b)) AllowLockWhileMoving = b;
                if (n.TryGetValue("verbose", ref b)) Verbose = b;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ZZServoForceLock] settings load failed: " + ex);
            }
        }
    }

    // ----- core helpers --------------------------------------------------

    static class LockTools
    {
        /// <summary>
        /// Both are resolved on first use and shared by all servos.
        /// </summary>
        static MethodInfo modifyLockedMethod;
        static PropertyInfo guiInteractableProperty;

        /// <summary>Sets the `servoIsLocked` field and applies it via ModifyLocked.</summary>
        public static bool ApplyLock(BaseServo servo)
        {
            // A servo that is already locked returns true without calling ModifyLocked. A null
            // servo returns false.
            if (servo == null || servo.servoIsLocked) return servo != null && servo.servoIsLocked;

            object field = servo.Fields["servoIsLocked"];
            if (field != null)
            {
                // Sets the value through the field object when it exposes SetValue(value, host);
                // otherwise it writes the member directly.
                MethodInfo setValue = field.GetType().GetMethod("SetValue", new Type[] { typeof(object), typeof(object) });
                if (setValue != null) setValue.Invoke(field, new object[] { true, servo });
                else servo.servoIsLocked = true;
            }
            else
            {
                servo.servoIsLocked = true;
            }

            if (modifyLockedMethod == null)
            {
                // Looked up with NonPublic included, and cached after the first successful lookup.
                modifyLockedMethod = typeof(BaseServo).GetMethod("ModifyLocked",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            }
            // This exception is caught in EngageServoLockPatch, so __result keeps the stock false.
            if (modifyLockedMethod == null) throw new MissingMethodException("BaseServo.ModifyLocked not found");
            modifyLockedMethod.Invoke(servo, new object[] { null });
            // Returns the state after ModifyLocked has run, so the caller sees false if the lock
            // did not hold.
            return servo.servoIsLocked;
        }

        /// <summary>Re-enable the `servoIsLocked` field's guiInteractable so PAW keeps the Lock button.</summary>
        public static void EnableLockField(BaseServo servo)
        {
            if (servo == null) return;
            object field = servo.Fields["servoIsLocked"];
            if (field == null) return;
            // Resolved from the runtime type of the first field seen, and reused for every servo.
            if (guiInteractableProperty == null) guiInteractableProperty = field.GetType().GetProperty("guiInteractable");
            // If the property is missing or read-only, the button is left as the stock code set
            // it.
            if (guiInteractableProperty != null && guiInteractableProperty.CanWrite)
                guiInteractableProperty.SetValue(field, true, null);
        }
    }

    // ----- EngageServoLock: force the lock when it failed --------------

    [HarmonyPatch(typeof(BaseServo), "EngageServoLock")]
    static class EngageServoLockPatch
    {
        static void Postfix(BaseServo __instance, ref bool __result)
        {
            // A true result means the stock lock already succeeded, so nothing is forced.
            if (__result || !Settings.AllowLockWhileMoving) return;
            Settings.EnsureLoaded();
            // Checked again after EnsureLoaded, because the check above may have read the default
            // before the config was loaded.
            if (!Settings.AllowLockWhileMoving) return;
            try
            {
                // For example, the stock call returns false for a moving hinge. ApplyLock then
                // sets the lock and returns true, and the caller sees success.
                __result = LockTools.ApplyLock(__instance);
                if (Settings.Verbose && __result) Debug.Log("[ZZServoForceLock] forced lock on " + PartName(__instance));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ZZServoForceLock] forced lock failed: " + ex);
            }
        }

        static string PartName(BaseServo servo)
        {
            // Falls back to "?" when any link in the part chain is null.
            if (servo != null && servo.part != null && servo.part.partInfo != null) return servo.part.partInfo.name;
            return "?";
        }
    }

    // ----- Per-class UpdatePAWUI: keep lock button interactable -------

    [HarmonyPatch(typeof(BaseServo), "UpdatePAWUI")]
    static class UpdatePawUIBasePatch
    {
        /// <summary>
        /// Runs after the stock UpdatePAWUI, so its interactable setting is overridden only in
        /// Flight.
        /// </summary>
        static void Postfix(BaseServo __instance, UI_Scene currentScene)
        {
            Settings.EnsureLoaded();
            if (!Settings.AllowLockWhileMoving || currentScene != UI_Scene.Flight) return;
            LockTools.EnableLockField(__instance);
        }
    }

    /// <summary>
    /// Harmony patches the method declared on the named type, so an override in a subclass is
    /// covered only by that subclass's own patch. If an override calls base, EnableLockField runs
    /// twice; setting true again changes nothing.
    /// </summary>
    [HarmonyPatch(typeof(ModuleRoboticServoHinge), "UpdatePAWUI")]
    static class UpdatePawUIHingePatch
    {
        static void Postfix(ModuleRoboticServoHinge __instance, UI_Scene currentScene)
        {
            Settings.EnsureLoaded();
            if (!Settings.AllowLockWhileMoving || currentScene != UI_Scene.Flight) return;
            LockTools.EnableLockField(__instance);
        }
    }

    /// <summary>
    /// Same postfix as above, for pistons.
    /// </summary>
    [HarmonyPatch(typeof(ModuleRoboticServoPiston), "UpdatePAWUI")]
    static class UpdatePawUIPistonPatch
    {
        static void Postfix(ModuleRoboticServoPiston __instance, UI_Scene currentScene)
        {
            Settings.EnsureLoaded();
            if (!Settings.AllowLockWhileMoving || currentScene != UI_Scene.Flight) return;
            LockTools.EnableLockField(__instance);
        }
    }

    /// <summary>
    /// Same postfix as above, for rotation servos.
    /// </summary>
    [HarmonyPatch(typeof(ModuleRoboticRotationServo), "UpdatePAWUI")]
    static class UpdatePawUIRotationPatch
    {
        static void Postfix(ModuleRoboticRotationServo __instance, UI_Scene currentScene)
        {
            Settings.EnsureLoaded();
            if (!Settings.AllowLockWhileMoving || currentScene != UI_Scene.Flight) return;
            LockTools.EnableLockField(__instance);
        }
    }

    /// <summary>
    /// Same postfix as above, for rotors.
    /// </summary>
    [HarmonyPatch(typeof(ModuleRoboticServoRotor), "UpdatePAWUI")]
    static class UpdatePawUIRotorPatch
    {
        static void Postfix(ModuleRoboticServoRotor __instance, UI_Scene currentScene)
        {
            Settings.EnsureLoaded();
            if (!Settings.AllowLockWhileMoving || currentScene != UI_Scene.Flight) return;
            LockTools.EnableLockField(__instance);
        }
    }
}
