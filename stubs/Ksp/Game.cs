// Stand-in for KSP (not KSP's code): game state, events, settings, screen messages, the add-on attribute and the toolbar, written from the plug-ins' callers.
using System;
using System.Collections.Generic;
using UnityEngine;

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt)
    {
        if (!handlers.Contains(evt))
        {
            handlers.Add(evt);
        }
    }

    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire()
    {
        foreach (OnEvent h in handlers.ToArray())
        {
            h();
        }
    }
}

public static class GameEvents
{
    public static EventVoid onGamePause = new EventVoid();
    public static EventVoid onGameUnpause = new EventVoid();
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

public class Game
{
    public GameParameters Parameters = new GameParameters();
}

public class GameParameters
{
    public class DifficultyParams
    {
        public bool IndestructibleFacilities;
    }

    public DifficultyParams Difficulty = new DifficultyParams();
}

public class HighLogic : MonoBehaviour
{
    public static bool LoadedSceneIsFlight;

    public static Game CurrentGame { get; set; }
}

public class GameSettings : MonoBehaviour
{
    public static float SHIP_VOLUME = 1f;
}

public static class KSPUtil
{
    /// <summary>The game folder (host-set); the program's folder by default.</summary>
    public static string ApplicationRootPath { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
}

public enum ScreenMessageStyle
{
    UPPER_LEFT,
    UPPER_CENTER
}

public class ScreenMessages : MonoBehaviour
{
    /// <summary>Host-side: every message posted, in order.</summary>
    public static List<string> Posted = new List<string>();

    /// <summary>
    /// Only writes the text to the console and adds it to Posted, ignoring duration and style; KSP
    /// shows the message on screen for that long in that position.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[MSG] " + message);
        Posted.Add(message);
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup
    {
        Instantly = -2,
        SpaceCentre = 5,
        Flight = 7
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

namespace KSP.UI.Screens
{
    /// <summary>The toolbar: keeps the mod buttons; the host presses one with Toggle().</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes
        {
            NEVER = 0,
            FLIGHT = 2,
            MAPVIEW = 4
        }

        private static ApplicationLauncher instance;
        public static bool Ready;
        public static List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public static ApplicationLauncher Instance
        {
            get
            {
                if (instance == null)
                {
                    Buttons.Clear();
                    instance = new GameObject("ApplicationLauncher").AddComponent<ApplicationLauncher>();
                }
                return instance;
            }
        }

        /// <summary>
        /// Only onTrue and onFalse are kept; the hover, enable and disable callbacks, the scenes
        /// and the texture are ignored here, while KSP uses them for the button's behaviour and
        /// look.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut,
            Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = gameObject.AddComponent<ApplicationLauncherButton>();
            b.onTrue = onTrue;
            b.onFalse = onFalse;
            Buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
            if (button != null)
            {
                Destroy(button);
            }
        }
    }

    public class ApplicationLauncherButton : MonoBehaviour
    {
        public Callback onTrue, onFalse;

        public bool IsOn { get; private set; }

        /// <summary>Host-side: a click on the button (onTrue when it turns on, onFalse when it turns off).</summary>
        public void Toggle()
        {
            IsOn = !IsOn;
            (IsOn ? onTrue : onFalse)?.Invoke();
        }
    }
}
