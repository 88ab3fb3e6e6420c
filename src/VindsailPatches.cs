namespace Vindsail;

using HarmonyLib;
using UnityEngine;

/// <summary>Adds the glider component to every player.</summary>
[HarmonyPatch(typeof(Player), "Awake")]
internal static class VindsailPlayerAwake
{
    private static void Postfix(Player __instance)
    {
        // This guard keeps one glider per player.
        if (__instance != null && __instance.GetComponent<VindsailFlight>() == null)
        {
            __instance.gameObject.AddComponent<VindsailFlight>();
        }
    }
}

/// <summary>
/// Runs after the character has applied its own motion, so the glider has the last word on the local
/// player's velocity.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class VindsailMotion
{
    private static void Postfix(Character __instance, float dt)
    {
        // Remote copies only mirror the published flag, so only the local player's motion is
        // driven.
        if (__instance != Player.m_localPlayer) return;
        VindsailFlight flight = __instance.GetComponent<VindsailFlight>();
        if (flight != null && flight.IsOpen) flight.ApplyMotion(dt);
    }
}

/// <summary>
/// Re-pins the fall peak while the sail is open, before the game checks the local player's ground contact.
/// </summary>
[HarmonyPatch(typeof(Character), "UpdateGroundContact")]
internal static class VindsailLanding
{
    private static void Prefix(Character __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        VindsailFlight flight = __instance.GetComponent<VindsailFlight>();
        // The pin runs first, so the peak is current when the game evaluates the landing.
        if (flight != null && flight.IsOpen) flight.Pin();
    }
}

/// <summary>
/// When configured, the local player cannot start an attack while the sail is open.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class VindsailHands
{
    private static bool Prefix(Humanoid __instance)
    {
        if (__instance != Player.m_localPlayer || !VindsailPlugin.BlockAttacks.Value) return true;
        VindsailFlight flight = __instance.GetComponent<VindsailFlight>();
        // Returning false skips the game's StartAttack. A player without a glider attacks
        // normally.
        return flight == null || !flight.IsOpen;
    }
}

/// <summary>Registers the Vindsail and its recipe when the game's item database wakes.</summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class VindsailRegister
{
    private static void Postfix(ObjectDB __instance)
    {
        VindsailItem.Register(__instance);
    }
}
