// The host's part, played here in place of the game, Unity's player loop and the mod loader: it
// builds the scene, loads the plugin as the loader does and runs frames from a script of input,
// one command a line (see the README). Output and the plugin's log go to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using UnityEngine.EventSystems;

public static class Program
{
    public static void Main(string[] args) => Run(args.Length > 0 ? args[0] : Path.Combine("BepInEx", "config"), Console.In);

    /// <summary>Runs a script to its end; "quit", or the end of the input, destroys the plugin.</summary>
    public static void Run(string configFolder, TextReader script) => new Host(configFolder).Run(script);
}

internal sealed class Host
{
    private readonly List<GameObject> _scene = new();
    private readonly List<BaseUnityPlugin> _plugins = new();
    private readonly BadgeManager _badges;
    private readonly GUIManager _gui;
    private readonly BaseInputModule _module;
    private readonly CharacterData[] _players;

    public Host(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        Screen.width = 1024;
        Screen.height = 744;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        GameObject manager = Add("GUIManager");
        _gui = manager.AddComponent<GUIManager>();
        _gui.mainBadgeManager = _badges = manager.AddComponent<BadgeManager>();
        _players = new[] { Player("LocalPlayer", true), Player("OtherPlayer", false) };
        Add("CursorHandler").AddComponent<CursorHandler>();
        GameObject events = Add("EventSystem");
        EventSystem.current = events.AddComponent<EventSystem>();
        _module = events.AddComponent<BaseInputModule>();
    }

    private GameObject Add(string name)
    {
        var gameObject = new GameObject(name);
        _scene.Add(gameObject);
        return gameObject;
    }

    private CharacterData Player(string name, bool local)
    {
        GameObject gameObject = Add(name);
        var character = gameObject.AddComponent<Character>();
        character.IsLocal = local;
        character.data = gameObject.AddComponent<CharacterData>();
        if (local) Character.localCharacter = character;
        return character.data;
    }

    public void Run(TextReader script)
    {
        string line;
        while ((line = script.ReadLine()) != null)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (words[0] == "quit") break;
            try { Command(words, line); }
            catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException) { Console.WriteLine("bad command: " + line.Trim()); }
        }
        foreach (BaseUnityPlugin plugin in _plugins) UnityEngine.Object.Destroy(plugin);
    }

    private void Command(string[] w, string line)
    {
        switch (w[0])
        {
            case "screen": Screen.width = int.Parse(w[1]); Screen.height = int.Parse(w[2]); break;
            case "badge": AddBadge(w[1], w[2] == "locked" ? true : w[2] == "earned" ? false : throw new FormatException(), string.Join(" ", w.Skip(3))); break;
            case "start": Start(); break;
            case "spawn": foreach (CharacterData data in _players) data.SetBadgeStatus(); break;
            case "sash": foreach (CharacterData data in _players) Console.WriteLine(data.name + ": " + string.Join(" ", Sash(data))); break;
            case "press":
                KeyCode key = Enum.Parse<KeyCode>(w[1]);
                Frame(w.Skip(2).Select(Enum.Parse<KeyCode>).Append(key), key, new Event { type = EventType.KeyDown, keyCode = key });
                break;
            case "type": Frame(Array.Empty<KeyCode>(), KeyCode.None, line.Substring(line.IndexOf("type") + 5).Select(c => new Event { type = EventType.KeyDown, character = c }).ToArray()); break;
            case "click": Frame(new[] { KeyCode.Mouse0 }, KeyCode.Mouse0, Mouse(EventType.MouseDown, w, 1), Mouse(EventType.MouseUp, w, 1)); break;
            case "drag":
                Event drag = Mouse(EventType.MouseDrag, w, 3);
                drag.delta = new Vector2(float.Parse(w[3]) - float.Parse(w[1]), float.Parse(w[4]) - float.Parse(w[2]));
                Frame(new[] { KeyCode.Mouse0 }, KeyCode.Mouse0, Mouse(EventType.MouseDown, w, 1), drag, Mouse(EventType.MouseUp, w, 3));
                break;
            case "wheel":
                Event wheel = Mouse(EventType.ScrollWheel, w, 1);
                wheel.delta = new Vector2(0, float.Parse(w[3]));
                Frame(Array.Empty<KeyCode>(), KeyCode.None, wheel);
                break;
            case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Frame(Array.Empty<KeyCode>(), KeyCode.None); break;
            case "state":
                Console.WriteLine($"cursor={Cursor.lockState} visible={Cursor.visible} blocking={_gui.windowBlockingInput} showingCursor={_gui.windowShowingCursor} paused={_gui.paused} module={_module.enabled}");
                break;
            case "config": foreach (BaseUnityPlugin plugin in _plugins) Console.Write(File.ReadAllText(plugin.Config.ConfigFilePath)); break;
            default: Console.WriteLine("unknown command: " + w[0]); break;
        }
    }

    /// <summary>An id that names an achievement links the badge to it; any other id is the asset name of an unlinked badge.</summary>
    private void AddBadge(string id, bool locked, string displayName)
    {
        var badge = new BadgeData { IsLocked = locked, displayName = displayName };
        if (Enum.TryParse(id, out AchievementType achievement) && achievement.ToString() == id && achievement != AchievementType.NONE)
        {
            badge.linkedAchievement = achievement;
            badge.name = "Badge_" + id;
        }
        else badge.name = id;
        _badges.badgeData = _badges.badgeData.Append(badge).ToArray();
    }

    /// <summary>Loads every plugin class of the plugin's assembly onto one object, as the loader does, then the game builds the sashes.</summary>
    private void Start()
    {
        GameObject loader = Add("BepInEx_Manager");
        foreach (Type type in Assembly.Load("QuietBadges").GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            _plugins.Add((BaseUnityPlugin)loader.AddComponent(type));
        foreach (CharacterData data in _players) data.SetBadgeStatus();
    }

    private IEnumerable<string> Sash(CharacterData data)
    {
        for (int i = 0; i < data.badgeStatus.Length; i++)
        {
            BadgeData badge = _badges.badgeData[i];
            string id = badge.linkedAchievement != AchievementType.NONE ? badge.linkedAchievement.ToString() : badge.name;
            yield return id + "=" + (data.badgeStatus[i] ? "locked" : "shown");
        }
    }

    private static Event Mouse(EventType type, string[] w, int at) =>
        new() { type = type, button = 0, mousePosition = new Vector2(float.Parse(w[at]), float.Parse(w[at + 1])) };

    /// <summary>One frame in Unity's order: the updates, then OnGUI once an input event and once for Repaint.</summary>
    private void Frame(IEnumerable<KeyCode> held, KeyCode pressed, params Event[] events)
    {
        UnityInput input = UnityInput.Current;
        input.Held.UnionWith(held);
        if (pressed != KeyCode.None) input.Pressed.Add(pressed);
        Time.frameCount++;
        foreach (GameObject gameObject in _scene.ToArray()) gameObject.SendMessage("Update");
        // Unity also sends a Layout event before each of these, but this loop never does, so OnGUI
        // here sees only the input events and Repaint.
        foreach (Event e in events.Append(new Event { type = EventType.Repaint }))
        {
            Event.current = e;
            foreach (GameObject gameObject in _scene.ToArray()) gameObject.SendMessage("OnGUI");
        }
        input.Held.Clear();
        input.Pressed.Clear();
    }
}
