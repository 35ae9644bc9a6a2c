// Stand-in for the game's own assembly (Assembly-CSharp), which can't run here: only the members
// the plug-in, the example and the tests call, doing the plain work their callers expect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

/// <summary>Marks a class the game creates at the scene it names.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        MainMenu
    }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum UI_Scene
{
    Flight,
    Editor
}

// ----- config ---------------------------------------------------------

public class ConfigNode
{
    public readonly Dictionary<string, string> values = new Dictionary<string, string>();

    public bool TryGetValue(string name, ref bool value)
    {
        string text;
        bool parsed;
        if (!values.TryGetValue(name, out text) || !bool.TryParse(text, out parsed)) return false;
        value = parsed;
        return true;
    }
}

public class GameDatabase
{
    public static readonly GameDatabase Instance = new GameDatabase();

    /// <summary>The GameData folder whose .cfg files are read.</summary>
    public string folder = "GameData";

    /// <summary>Every top-level node of that name in the .cfg files, in path order.</summary>
    public ConfigNode[] GetConfigNodes(string name)
    {
        List<ConfigNode> found = new List<ConfigNode>();
        // This stub reads the .cfg files from disk on every call and returns only top-level nodes
        // with their plain key = value lines; the game's GameDatabase hands back nodes it loaded
        // earlier, including nested nodes.
        string[] files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.cfg", SearchOption.AllDirectories) : new string[0];
        Array.Sort(files, StringComparer.Ordinal);
        foreach (string file in files)
        {
            string pending = null;
            ConfigNode node = null;
            int depth = 0;
            foreach (string line in File.ReadAllLines(file))
            {
                int comment = line.IndexOf("//");
                foreach (string piece in Regex.Split(comment < 0 ? line : line.Substring(0, comment), "([{}])"))
                {
                    string token = piece.Trim();
                    if (token == "{")
                    {
                        if (depth++ == 0) node = pending == name ? new ConfigNode() : null;
                    }
                    else if (token == "}")
                    {
                        if (--depth == 0 && node != null) found.Add(node);
                    }
                    else if (depth == 0 && token.Length > 0)
                    {
                        pending = token;
                    }
                    else if (depth == 1 && node != null && token.Contains("="))
                    {
                        int equals = token.IndexOf('=');
                        // A repeated key overwrites the earlier value here, so the last one wins;
                        // the game's ConfigNode keeps every copy and TryGetValue reads the first.
                        node.values[token.Substring(0, equals).Trim()] = token.Substring(equals + 1).Trim();
                    }
                }
            }
        }
        return found.ToArray();
    }
}

// ----- parts ----------------------------------------------------------

public class AvailablePart
{
    public string name;
}

public class Part
{
    public AvailablePart partInfo;
}

public class BaseField
{
    readonly FieldInfo field;

    public BaseField(FieldInfo field)
    {
        this.field = field;
    }

    public bool guiInteractable { get; set; } = true;

    public void SetValue(object value, object host)
    {
        field.SetValue(host, value);
    }
}

public class BaseFieldList
{
    readonly Dictionary<string, BaseField> fields = new Dictionary<string, BaseField>();

    public BaseFieldList(object host)
    {
        foreach (FieldInfo field in host.GetType().GetFields()) fields[field.Name] = new BaseField(field);
    }

    public BaseField this[string name]
    {
        get
        {
            BaseField field;
            fields.TryGetValue(name, out field);
            return field;
        }
    }
}

public class PartModule
{
    public Part part;
    public readonly BaseFieldList Fields;

    public PartModule()
    {
        Fields = new BaseFieldList(this);
    }
}

// ----- servos ---------------------------------------------------------

namespace Expansions.Serenity
{
    public class BaseServo : PartModule
    {
        public bool servoIsLocked;

        /// <summary>The servo's motion state, set by the host.</summary>
        public bool servoIsMoving;

        /// <summary>The game's own lock: refused while the servo moves.</summary>
        public bool EngageServoLock()
        {
            if (servoIsMoving) return false;
            servoIsLocked = true;
            ModifyLocked(null);
            return true;
        }

        /// <summary>Applies servoIsLocked: a locked servo stops moving.</summary>
        protected void ModifyLocked(object field)
        {
            if (servoIsLocked) servoIsMoving = false;
        }

        /// <summary>In flight the Lock button is usable only while the servo stands still.</summary>
        public virtual void UpdatePAWUI(UI_Scene currentScene)
        {
            if (currentScene == UI_Scene.Flight) Fields["servoIsLocked"].guiInteractable = !servoIsMoving;
        }
    }

    public class ModuleRoboticServoHinge : BaseServo
    {
        public override void UpdatePAWUI(UI_Scene currentScene)
        {
            base.UpdatePAWUI(currentScene);
        }
    }

    public class ModuleRoboticServoPiston : BaseServo
    {
        public override void UpdatePAWUI(UI_Scene currentScene)
        {
            base.UpdatePAWUI(currentScene);
        }
    }

    public class ModuleRoboticRotationServo : BaseServo
    {
        public override void UpdatePAWUI(UI_Scene currentScene)
        {
            base.UpdatePAWUI(currentScene);
        }
    }

    public class ModuleRoboticServoRotor : BaseServo
    {
        public override void UpdatePAWUI(UI_Scene currentScene)
        {
            base.UpdatePAWUI(currentScene);
        }
    }
}
