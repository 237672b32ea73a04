// Does the Unity player's part for two scenes: it builds what the scene would hold and runs the frame loop.
//   server [-port N -masterurl URL ...]  the dedicated server, until Ctrl+C
//   menu                                 the camera settings menu, driven by typed lines
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

switch (args.FirstOrDefault())
{
    case "server":
        bool stopping = false;
        // Cancel keeps the process alive after Ctrl+C, so the loop ends and OnDestroy still runs.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping = true; };
        var server = Scenes.Server();
        PlayerLoop.Run(() => !stopping);
        // OnDestroy may start a coroutine that sends one last request.
        GameObject.Destroy(server.gameObject);
        PlayerLoop.Run(() => PlayerLoop.busy);
        return 0;

    case "menu":
        var menu = Scenes.Menu();
        // The first frame runs Start, which fills the sliders and labels from the controller;
        // shown before it, the labels would be empty.
        PlayerLoop.Frame();
        Console.WriteLine(Scenes.Show(menu));
        for (string line; (line = Console.ReadLine()) != null;)
        {
            // Runs of spaces count as one; a value is parsed with the invariant culture, so 0.5
            // takes a point in any locale.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The key counts as down only during the next frame.
            if (words is ["escape"]) Input.Press(KeyCode.Escape);
            else if (words.Length == 2 && Scenes.sliders.Contains(words[0]) && float.TryParse(words[1], CultureInfo.InvariantCulture, out float value))
                Scenes.Field<Slider>(menu, words[0] + "Slider").value = value;
            else
            {
                Console.WriteLine($"unknown: {line} (escape, or <slider> <value> with a slider of {string.Join(", ", Scenes.sliders)})");
                // Unknown input runs no frame and prints no state.
                continue;
            }
            // Setting the slider has already called its handler; this frame handles a pressed
            // escape.
            PlayerLoop.Frame();
            Console.WriteLine(Scenes.Show(menu));
        }
        return 0;

    default:
        Console.Error.WriteLine("usage: Example server [-port N ...] | Example menu");
        return 2;
}

/// <summary>
/// What the scenes hold, built as a scene would build it
/// </summary>
public static class Scenes
{
    /// <summary>The menu's slider and label fields, without Slider and Text.</summary>
    public static readonly string[] sliders =
        { "sensitivity", "aimSensitivity", "smoothing", "aimSmoothing", "springForce", "recoilAmount", "leanAngle" };

    public static SkaffaCityServer Server() => new GameObject().AddComponent<SkaffaCityServer>();

    /// <summary>The camera controller, the panel, seven sliders and labels, and the menu with them assigned,
    /// its tpsController left empty; each slider's onValueChanged wired to its On…Changed handler.</summary>
    public static CameraSettingsMenu Menu()
    {
        // Start looks this controller up; without it, Start logs an error and leaves the panel
        // shown.
        new GameObject().AddComponent<SkaffaTPSController>();
        var menu = new GameObject().AddComponent<CameraSettingsMenu>();
        menu.menuPanel = new GameObject();
        foreach (string name in sliders)
        {
            var slider = new Slider();
            // From the field name: aimSmoothing gives OnAimSmoothingChanged.
            var handler = typeof(CameraSettingsMenu).GetMethod($"On{char.ToUpper(name[0])}{name.Substring(1)}Changed");
            slider.onValueChanged.AddListener(value => handler.Invoke(menu, new object[] { value }));
            typeof(CameraSettingsMenu).GetField(name + "Slider").SetValue(menu, slider);
            typeof(CameraSettingsMenu).GetField(name + "Text").SetValue(menu, new TMP_Text());
        }
        return menu;
    }

    public static T Field<T>(CameraSettingsMenu menu, string name) => (T)typeof(CameraSettingsMenu).GetField(name).GetValue(menu);

    /// <summary>What a player sees and what the game runs with.</summary>
    public static string Show(CameraSettingsMenu menu)
    {
        var controller = MonoBehaviour.FindObjectOfType<SkaffaTPSController>();
        return $"panel {(menu.menuPanel.activeSelf ? "shown" : "hidden")}, timeScale {Time.timeScale}, " +
               $"cursor {(Cursor.visible ? "visible" : "hidden")} {Cursor.lockState}\n  " +
               string.Join(" | ", sliders.Select(name => Field<TMP_Text>(menu, name + "Text").text)) + "\n  controller: " +
               string.Join(", ", typeof(SkaffaTPSController).GetFields().Select(f => $"{f.Name} {f.GetValue(controller)}"));
    }
}
