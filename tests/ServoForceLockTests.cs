/*
 * Drives the plug-in's Bootstrap through the stub game. Each test writes a cfg into a test
 * GameData folder, removes Harmony patches, resets the plug-in's private static state by
 * reflection and calls Awake as the main menu would. It then checks servo fields, the Lock button
 * and the captured console log. Every test must call Start first, because Start also points
 * Console output at the log field that the asserts read.
 */
using System;
using System.IO;
using System.Reflection;
using Expansions.Serenity;
using HarmonyLib;
using Xunit;
using ZZServoForceLock;

// Harmony patches are process-wide and the settings load once: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ServoForceLockTests
{
    /// <summary>
    /// Tests derive variants by text replacement: replacing "true" turns allowLockWhileMoving off,
    /// and replacing "false" turns verbose on.
    /// </summary>
    const string Shipped = "ZZ_SERVO_FORCE_LOCK\n{\n    allowLockWhileMoving = true\n    verbose = false\n}\n";
    const BindingFlags Hidden = BindingFlags.Static | BindingFlags.Instance | BindingFlags.NonPublic;
    static readonly Type[] ServoTypes =
    {
        typeof(BaseServo), typeof(ModuleRoboticServoHinge), typeof(ModuleRoboticServoPiston),
        typeof(ModuleRoboticRotationServo), typeof(ModuleRoboticServoRotor)
    };
    static readonly Type SettingsType = typeof(Bootstrap).Assembly.GetType("ZZServoForceLock.Settings");
    // The plug-in's own defaults, read before any test loads settings.
    static readonly object DefaultAllow = SettingsType.GetField("AllowLockWhileMoving").GetValue(null);
    static readonly object DefaultVerbose = SettingsType.GetField("Verbose").GetValue(null);
    StringWriter log;

    // ----- jobs -----

    [Fact]
    public void Start_PatchesEachServoMethodOnce()
    {
        Assert.Equal(KSPAddon.Startup.MainMenu, typeof(Bootstrap).GetCustomAttribute<KSPAddon>().startup);
        Start(Shipped);
        // This second Awake runs with applied already true. The Single asserts below show that it
        // added no second postfix.
        Awake();
        Assert.Contains("[ZZServoForceLock] patched. allowLockWhileMoving=True", log.ToString());
        Assert.Single(Harmony.GetPatchInfo(typeof(BaseServo).GetMethod("EngageServoLock")).Postfixes);
        foreach (Type type in ServoTypes)
            Assert.Single(Harmony.GetPatchInfo(type.GetMethod("UpdatePAWUI")).Postfixes);
    }

    [Fact]
    public void Settings_FirstNodeSetsBothFlags_VerboseNamesThePart()
    {
        // There are two nodes: the first sets both flags true, the second both false. The verbose
        // lines are only logged if the first node wins.
        Start(Shipped.Replace("false", "true") + Shipped.Replace("true", "false"));
        Moving(new BaseServo(), "hinge.test").EngageServoLock();
        // A null part name leaves part null, so the log must fall back to "?".
        Moving(new BaseServo(), null).EngageServoLock();
        Assert.Contains("[ZZServoForceLock] forced lock on hinge.test", log.ToString());
        Assert.Contains("[ZZServoForceLock] forced lock on ?", log.ToString());
    }

    [Fact]
    public void ForcedLock_MovingServoEndsLockedAndStill()
    {
        // An empty cfg has no node, so the defaults apply. Passing shows that the default allows
        // the lock while moving and keeps verbose off.
        Start("");
        BaseServo servo = Moving(new ModuleRoboticServoPiston(), "piston.test");
        Assert.True(servo.EngageServoLock());
        Assert.True(servo.servoIsLocked);
        Assert.False(servo.servoIsMoving);
        Assert.DoesNotContain("forced lock", log.ToString());
    }

    [Fact]
    public void LockButton_UsableInFlightForEachClass()
    {
        Start(Shipped);
        foreach (Type type in ServoTypes)
        {
            BaseServo servo = Moving((BaseServo)Activator.CreateInstance(type), "servo.test");
            servo.UpdatePAWUI(UI_Scene.Flight);
            Assert.True(servo.Fields["servoIsLocked"].guiInteractable, type.Name);
        }
    }

    // ----- rules -----

    [Fact]
    public void AllowOff_GameRefusalAndUnusableButtonStand()
    {
        // This turns off only allowLockWhileMoving; verbose is false already.
        Start(Shipped.Replace("true", "false"));
        BaseServo servo = Moving(new ModuleRoboticServoHinge(), "hinge.test");
        servo.UpdatePAWUI(UI_Scene.Flight);
        Assert.False(servo.Fields["servoIsLocked"].guiInteractable);
        Assert.False(servo.EngageServoLock());
        Assert.True(servo.servoIsMoving);
    }

    [Fact]
    public void OutsideFlight_GameButtonStateStands()
    {
        Start(Shipped);
        BaseServo servo = Moving(new ModuleRoboticServoRotor(), "rotor.test");
        // The button is set unusable first, so a true afterwards would mean the patch changed it
        // outside flight.
        servo.Fields["servoIsLocked"].guiInteractable = false;
        servo.UpdatePAWUI(UI_Scene.Editor);
        Assert.False(servo.Fields["servoIsLocked"].guiInteractable);
    }

    /// <summary>
    /// These cover a wrong node name, a missing key and a value that bool.TryParse rejects; each
    /// must leave the default True.
    /// </summary>
    [Theory]
    [InlineData("OTHER_NODE\n{\n    allowLockWhileMoving = false\n}\n")]
    [InlineData("ZZ_SERVO_FORCE_LOCK\n{\n    verbose = false\n}\n")]
    [InlineData("ZZ_SERVO_FORCE_LOCK\n{\n    allowLockWhileMoving = no\n}\n")]
    public void Settings_MissingNodeKeyOrBadValueKeepsDefault(string cfg)
    {
        Start(cfg);
        Assert.Contains("patched. allowLockWhileMoving=True", log.ToString());
    }

    [Fact]
    public void AlreadyLocked_ReportedLockedAndLeftAsItIs()
    {
        Start(Shipped);
        BaseServo servo = Moving(new BaseServo(), "servo.test");
        // The servo is already locked while still moving. The expected result is true, with motion
        // left untouched.
        servo.servoIsLocked = true;
        Assert.True(servo.EngageServoLock());
        Assert.True(servo.servoIsMoving);
    }

    // ----- helpers -----

    /// <summary>A fresh game start: GameData holding cfg, no patches, settings unloaded, then Awake.</summary>
    void Start(string cfg)
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "TestGameData");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "test.cfg"), cfg);
        GameDatabase.Instance.folder = folder;
        // Removing every patch owned by this id keeps patches from earlier tests from stacking.
        // The Single postfix asserts depend on this.
        new Harmony("zz.servoforcelock").UnpatchAll("zz.servoforcelock");
        // Clearing applied lets the next Awake patch again instead of skipping.
        typeof(Bootstrap).GetField("applied", Hidden).SetValue(null, false);
        // Clearing loaded makes the settings be read again from the new cfg.
        SettingsType.GetField("loaded", Hidden).SetValue(null, false);
        SettingsType.GetField("AllowLockWhileMoving").SetValue(null, DefaultAllow);
        SettingsType.GetField("Verbose").SetValue(null, DefaultVerbose);
        Console.SetOut(log = new StringWriter());
        Awake();
    }

    /// <summary>As the game does at the main menu: create the [KSPAddon] class and call its Awake.</summary>
    static void Awake()
    {
        typeof(Bootstrap).GetMethod("Awake", Hidden).Invoke(new Bootstrap(), null);
    }

    static BaseServo Moving(BaseServo servo, string partName)
    {
        if (partName != null) servo.part = new Part { partInfo = new AvailablePart { name = partName } };
        servo.servoIsMoving = true;
        return servo;
    }
}
