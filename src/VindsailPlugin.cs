namespace Vindsail;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// The loader's entry point: binds the settings to the config file, patches the game, and draws the readout
/// of the local player's open sail.
/// </summary>
[BepInPlugin(Guid, "Vindsail", "1.0.0")]
public class VindsailPlugin : BaseUnityPlugin
{
    private const string Guid = "vindsail";

    internal static ManualLogSource Log { get; private set; }
    internal static ConfigEntry<bool> Enabled { get; private set; }
    internal static ConfigEntry<KeyboardShortcut> OpenKey { get; private set; }
    internal static ConfigEntry<bool> BlockAttacks { get; private set; }
    internal static ConfigEntry<float> MinDrop { get; private set; }
    internal static ConfigEntry<float> OpenStamina { get; private set; }
    internal static ConfigEntry<float> CatchRate { get; private set; }
    internal static ConfigEntry<float> SteerRate { get; private set; }
    internal static ConfigEntry<bool> OpenSound { get; private set; }
    internal static ConfigEntry<float> SoundVolume { get; private set; }

    /// <summary>How one quality of the Vindsail flies: sink and glide in m/s, stamina drained per second.</summary>
    internal readonly record struct SailTier(float Sink, float Glide, float Stamina);

    /// <summary>
    /// Quality 1 flies on VindsailFlight's defaults, and each quality above sinks 0.8 m/s slower, glides 1 m/s
    /// faster and drains 2 stamina a second less, so quality 4 sinks 5.1, glides 10 and drains 8. A quality
    /// above 4 counts as 4, below 1 as 1.
    /// </summary>
    internal static SailTier TierOf(int quality)
    {
        int level = Mathf.Clamp(quality, 1, 4) - 1;
        return new SailTier(7.5f - 0.8f * level, 7f + level, 14f - 2f * level);
    }

    private void Awake()
    {
        Log = Logger;
        Enabled = Config.Bind("General", "Enabled", true, "Turns the Vindsail on or off.");
        OpenKey = Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.G), "Opens and closes the sail in the air, beside Jump; None leaves Jump alone.");
        BlockAttacks = Config.Bind("General", "BlockAttacks", true, "Keeps the hands on the lines: no attacks while the sail is open.");
        // The drop must pass 0.75 m, where the message that asks for more drop starts.
        MinDrop = Config.Bind("Flight", "MinDrop", 2f, "Metres fallen from the top of a jump before the sail can open.");
        OpenStamina = Config.Bind("Flight", "OpenStamina", 10f, "Stamina that opening the sail costs.");
        CatchRate = Config.Bind("Flight", "CatchRate", 40f, "How fast the fall eases to the sail's sink, in m/s²; below 1 means 40.");
        SteerRate = Config.Bind("Flight", "SteerRate", 28f, "How fast the glide turns and speeds up, in m/s²; below 1 means 28.");
        OpenSound = Config.Bind("Sound", "OpenSound", true, "Plays the snap of the cloth as it opens.");
        SoundVolume = Config.Bind("Sound", "SoundVolume", 0.6f, "The snap's volume, from 0 to 1.");
        new Harmony(Guid).PatchAll(typeof(VindsailPlugin).Assembly);
    }

    /// <summary>The readout: the tier and the seconds of wind left, while the local sail is open.</summary>
    private void OnGUI()
    {
        VindsailFlight flight = VindsailFlight.Local;
        if (flight == null || !flight.IsOpen) return;
        GUI.Label(new Rect(20f, 20f, 320f, 24f), $"Vindsail tier {flight.Tier}: {flight.WindLeft:0.0} s of wind");
    }
}
