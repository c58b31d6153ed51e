// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: the game's global state, the sun's clock, the weather, scene references, the player's
// swimming state and island scenery scenes.
//
// Host-facing (set-ups S3-S5): the GameState statics are plain fields the host sets (playing,
// inCursorMenu, currentBoat, modData, day, ...). Sun.sun, Weather.instance, RefsDirectory.instance
// are the components once awake; globalTime, rain and cloud values are set by the host.
using System;
using System.Collections.Generic;
using UnityEngine;

public static partial class GameState
{
    public static bool playing;
    public static bool inCursorMenu;
    public static bool sleeping;
    public static bool recovering;
    public static bool currentlyLoading;
    public static bool loadingBoatLocalItems;
    public static bool justStarted;
    public static bool justWokeUp;
    /// <summary>The boat the player is on (the boat's frame for items), or null.</summary>
    public static Transform currentBoat;
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static int day;
    public static float rainIntensity;
}

/// <summary>The sun: globalTime is the hour of the day.</summary>
public partial class Sun : MonoBehaviour
{
    public static Sun sun;
    public float globalTime;

    private void Awake() => sun = this;
}

[Serializable]
public partial class WeatherParticlesSettings
{
    public float cloudDensity;
}

public partial class Weather : MonoBehaviour
{
    public static Weather instance;
    private WeatherParticlesSettings finalParticles = new WeatherParticlesSettings();

    private void Awake() => instance = this;
}

/// <summary>Scene references the game keeps statically: the player's character and the
/// observer mirror that follows the player.</summary>
public partial class Refs : MonoBehaviour
{
    public static CharacterController charController;
    public static GameObject observerMirror;
}

public partial class RefsDirectory : MonoBehaviour
{
    public static RefsDirectory instance;
    public Color damageColor;

    private void Awake() => instance = this;
}

public partial class PlayerSwimming : MonoBehaviour
{
    public static bool swimming;
}

/// <summary>The root of an island's scenery scene.</summary>
public partial class IslandSceneryScene : MonoBehaviour { }
