// The start: does the engine's part for the launcher. It builds the scene in code, runs the frames,
// takes clicks typed as object names and prints what the screen shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

/// <summary>
/// Builds the launcher's screen as plain game objects, wires each button and toggle to a
/// ServerUpdate method, and records every object under the name it is reported by. Build must run
/// before Click or Screen, because both read the shared launcher field and object list, and Screen
/// treats the first listed object as the canvas. Click posts its work to the engine, so names typed
/// on the reader thread act on the frame loop's thread. Main alternates Engine.Frame with Screen
/// and prints only the lines that are new, changed or gone since the previous frame.
/// </summary>
public static class Scene
{
    static ServerUpdate launcher;
    /// <summary>
    /// Each object paired with the name Screen reports it under. For a label this is its button's
    /// name, not the object's own name "Label". The canvas must stay at index 0 for Screen.
    /// </summary>
    static List<(string line, GameObject gameObject)> objects = new List<(string, GameObject)>();

    // The launcher's scene, its fields set before Awake as the engine's scene would
    public static ServerUpdate Build(string launcherDataURL)
    {
        // Without this, a second Build, as each test start does, would also report the previous
        // scene's objects; the engine's own object list is cleared separately, by Engine.Reset.
        objects.Clear();
        GameObject canvas = Add("Canvas", null);
        canvas.AddComponent<CanvasScaler>();
        // Adding the component only registers it, and Awake runs on the next Engine.Frame, so the
        // fields set below are in place before Awake.
        launcher = Add("Launcher", null).AddComponent<ServerUpdate>();
        if (launcherDataURL != null)
            launcher.launcherDataURL = launcherDataURL;

        Text(Add("Info", canvas));
        Text(Add("Version", canvas));
        // The invariant culture makes "1.5" parse as 1.5 even under a decimal-comma culture such
        // as the tests' de-DE.
        foreach (string scale in new[] { "1", "1.5", "2" })
            Button("Scale_" + scale + "x", canvas, () => launcher.ChangeScale(float.Parse(scale, CultureInfo.InvariantCulture)), scale + "x").tag = "Scale_Button";
        Add("AllowAdminRights", canvas).AddComponent<Toggle>().onValueChanged.AddListener(isOn => launcher.ToggleAdminRights());
        foreach (string link in new[] { "Website", "Twitter", "Discord", "OpenSea" })
            Button("Link_" + link, canvas, null);
        Button("Messages", canvas, () => launcher.OpenMessageWindow(false));

        launcher.play = Hide(Button("Play", canvas, launcher.Play));
        // The empty label gives Download a child text, so Screen reports that text under
        // "Download" in place of "[button]".
        launcher.download = Hide(Button("Download", canvas, launcher.Download, ""));
        launcher.forceUpdateWindow = Hide(Add("ForceUpdateWindow", canvas));
        Button("DownloadLauncher", launcher.forceUpdateWindow, launcher.UpdateLauncher, "");
        launcher.updateWindow = Hide(Add("UpdateWindow", canvas));
        Text(Add("End", launcher.updateWindow));
        Button("UpdateLauncher", launcher.updateWindow, launcher.UpdateLauncher);
        launcher.messageWindow = Hide(Add("MessageWindow", canvas));
        // The outer Tab_Top has no component that Screen looks at, so the inner text is reported:
        // it is named "Label" but listed as Tab_Top.
        Text(Add("Tab_Top", Add("Tab_Top", launcher.messageWindow), "Label"));
        Text(Add("Description", launcher.messageWindow));
        Add("MessagesEnabled", launcher.messageWindow).AddComponent<Toggle>();
        Button("Close", launcher.messageWindow, () => launcher.OpenMessageWindow(true));
        return launcher;
    }

    static GameObject Add(string line, GameObject parent, string name = null)
    {
        GameObject gameObject = new GameObject(name ?? line, parent);
        objects.Add((line, gameObject));
        return gameObject;
    }

    static void Text(GameObject gameObject)
    {
        gameObject.AddComponent<TMP_Text>();
    }

    static GameObject Hide(GameObject gameObject)
    {
        gameObject.SetActive(false);
        return gameObject;
    }

    // A button, with a child label when it has a text
    static GameObject Button(string name, GameObject parent, UnityAction onClick, string label = null)
    {
        GameObject button = Add(name, parent);
        Button component = button.AddComponent<Button>();
        if (onClick != null)
            component.onClick.AddListener(onClick);
        if (label != null)
            Add(name, button, "Label").AddComponent<TMP_Text>().text = label;
        return button;
    }

    // A click on an active object, or on a context-menu item of the launcher, between frames
    public static void Click(string name)
    {
        // Click is called from Main's reader thread, so the lookup and the click are posted to run
        // on the frame loop between frames.
        Engine.Post(() =>
        {
            GameObject target = GameObject.Find(name);
            MethodInfo item = typeof(ServerUpdate).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.GetCustomAttribute<ContextMenuAttribute>()?.menuItem == name);
            // Checked in order: a button on an active object, then a toggle, then a ServerUpdate
            // method whose ContextMenu item has this name. The toggle flips through isOn, which
            // fires its listener. A hidden object is not found, so a click on it ends in the
            // message.
            if (target?.GetComponent<Button>() != null)
                target.GetComponent<Button>().onClick.Invoke();
            else if (target?.GetComponent<Toggle>() != null)
                target.GetComponent<Toggle>().isOn = !target.GetComponent<Toggle>().isOn;
            else if (item != null)
                item.Invoke(launcher, null);
            else
                Console.WriteLine("There is no " + name + " to click.");
        });
    }

    // What the screen shows: each active text, toggle and button without a label, and the canvas's scale
    public static Dictionary<string, string> Screen()
    {
        Dictionary<string, string> screen = new Dictionary<string, string>();
        // Only active objects count, so a hidden window's children drop out and Main prints them
        // as hidden.
        foreach ((string line, GameObject gameObject) in objects.Where(o => o.gameObject.activeInHierarchy))
        {
            TMP_Text text = gameObject.GetComponent<TMP_Text>();
            if (text != null)
                screen[line] = text.text + (text.fontStyle == FontStyles.Bold ? " (bold)" : "");
            else if (gameObject.GetComponent<Toggle>() != null)
                screen[line] = gameObject.GetComponent<Toggle>().isOn ? "[x]" : "[ ]";
            else if (gameObject.GetComponent<Button>() != null && gameObject.GetComponentInChildren<TMP_Text>() == null)
                screen[line] = "[button]";
        }
        // ToString uses the current culture, so a scale of 1.5 reads "1,5" under de-DE.
        screen["Canvas scale"] = objects[0].gameObject.GetComponent<CanvasScaler>().scaleFactor.ToString();
        return screen;
    }

    static void Main(string[] args)
    {
        Application.version = "1.0";
        Application.persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MyIslands Launcher");
        // args[0] is the launcher data URL; args[1], if given, is a RuntimePlatform member name
        // such as OSXPlayer, and Enum.Parse throws on any other name.
        Application.platform = args.Length > 1 ? Enum.Parse<RuntimePlatform>(args[1]) : RuntimePlatform.WindowsPlayer;
        Directory.CreateDirectory(Application.persistentDataPath);
        Build(args.Length > 0 ? args[0] : null);

        bool ended = false;
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() != "")
                    Click(line.Trim());
            }
            // Queued after every click typed before end of input, so those clicks still run before
            // the loop stops.
            Engine.Post(() => ended = true);
        }) { IsBackground = true }.Start();

        Dictionary<string, string> shown = new Dictionary<string, string>();
        while (!Engine.quit && !ended)
        {
            Engine.Frame();
            Dictionary<string, string> screen = Screen();
            foreach (var line in screen.Where(l => !shown.TryGetValue(l.Key, out string old) || old != l.Value))
                Console.WriteLine(line.Key + ": " + line.Value);
            foreach (string line in shown.Keys.Except(screen.Keys))
                Console.WriteLine(line + ": (hidden)");
            shown = screen;
            Thread.Sleep(16);
        }
    }
}
