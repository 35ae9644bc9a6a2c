// The game's part and no more: reads GameData, creates the plug-in's main-menu [KSPAddon] classes
// and calls their Awake, then runs one moving servo of each class in flight and presses Lock.
using System;
using System.Reflection;
using Expansions.Serenity;

GameDatabase.Instance.folder = args.Length > 0 ? args[0] : "GameData";

foreach (Type type in Assembly.Load("ZZServoForceLock").GetTypes())
{
    KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
    if (addon == null || addon.startup != KSPAddon.Startup.MainMenu) continue;
    object instance = Activator.CreateInstance(type);
    type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(instance, null);
}

BaseServo[] servos =
{
    new BaseServo(), new ModuleRoboticServoHinge(), new ModuleRoboticServoPiston(),
    new ModuleRoboticRotationServo(), new ModuleRoboticServoRotor()
};
foreach (BaseServo servo in servos)
{
    string name = servo.GetType().Name;
    servo.part = new Part { partInfo = new AvailablePart { name = "part." + name } };
    servo.servoIsMoving = true;
    servo.UpdatePAWUI(UI_Scene.Flight);
    bool usable = servo.Fields["servoIsLocked"].guiInteractable;
    bool engaged = servo.EngageServoLock();
    Console.WriteLine(name + ": lockButtonUsable=" + usable + " EngageServoLock=" + engaged
                      + " servoIsLocked=" + servo.servoIsLocked + " moving=" + servo.servoIsMoving);
}
