/*
 * Drives a fresh Host per test through text commands and checks what the Vindsail does: whether it
 * opens or refuses with a message, how velocity and stamina change in a glide, how it closes, and
 * what the cloth, remote copy and readout show. Jump builds every flight the same way: hold
 * Forward, press Jump, wait, press again. The wait therefore sets how far below the top of the
 * jump the second press comes. Config values are static and shared by all tests, so any a test
 * changes are set back in a finally block.
 */
namespace Vindsail.Tests;

using UnityEngine;
using Vindsail.Example;
using Xunit;

public class FlightTests
{
    /// <summary>
    /// Each call builds a new Host and runs the commands in order, so no test starts from another's
    /// flight.
    /// </summary>
    private static Host Play(params string[] commands)
    {
        Host host = new Host();
        foreach (string command in commands) host.Do(command);
        return host;
    }

    /// <summary>The setup's commands, then a run and jump off the cliff and a press after the wait.</summary>
    private static Host Jump(string setup, float wait, params string[] after)
    {
        // The setup is split on '|', which lets a single InlineData string carry several commands.
        Host host = Play(setup.Split('|'));
        // Forward stays held through the flight, and the second Jump press is the one the tests
        // expect to open the sail.
        foreach (string command in new[] { "hold Forward", "press Jump", $"wait {wait}", "press Jump" }) host.Do(command);
        foreach (string command in after) host.Do(command);
        return host;
    }

    /// <summary>The sail of that quality opened about 3 m below the top of the jump.</summary>
    private static Host Open(int quality, params string[] after) => Jump($"give {quality}|equip", 1.6f, after);

    private static bool IsOpen(Host host) => host.Player.GetComponent<VindsailFlight>().IsOpen;
    private static Vector3 Velocity(Player player) => player.GetComponent<Rigidbody>().linearVelocity;
    private static VindsailCloth Cloth(Player player) => player.GetComponentInChildren<VindsailCloth>(true);

    [Fact]
    public void OpeningPaysStaminaPlaysTheSnapAndShowsTheTierTint()
    {
        Host host = Jump("give 2|equip", 1.6f);
        Assert.True(IsOpen(host));
        // The cost, and one frame of tier 2's drain of 12 a second.
        Assert.Equal(100f - 10f - 12f * 0.02f, host.Player.GetStamina(), 0.001f);
        // The snap counts as heard while isPlaying holds, that is, within the clip's length after
        // Play.
        Assert.True(host.Player.GetComponentInChildren<AudioSource>(true).isPlaying);
        Assert.True(Cloth(host.Player).gameObject.activeSelf);
        Assert.Equal(new Color(0.78f, 0.58f, 0.32f, 1f), Cloth(host.Player).GetComponentInChildren<MeshRenderer>(true).sharedMaterial.color);
    }

    [Theory]
    [InlineData("give 1", 1.6f, "Equip the Vindsail.")]
    [InlineData("give 1|equip", 0f, null)]
    [InlineData("give 1|equip", 1.3f, "The cloth needs open air.")]
    [InlineData("give 1|equip|stamina 10.9", 1.6f, "Not enough stamina to catch the wind.")]
    [InlineData("give 1|equip|chat open", 1.6f, null)]
    public void APressThatCantOpenSaysWhyOrStaysQuiet(string setup, float wait, string said)
    {
        // The count taken before the run means only a message this run added is compared; no new
        // message compares as null.
        int shown = MessageHud.Shown.Count;
        Assert.False(IsOpen(Jump(setup, wait)));
        Assert.Equal(said, MessageHud.Shown.Count > shown ? MessageHud.Shown[^1] : null);
    }

    [Fact]
    public void TheSailOpensWithTheCostPlusOneAndFromMinDrop()
    {
        // With a cost of 10, stamina 11 opens, while 10.9 in the theory above does not: the open
        // needs the cost plus one.
        Assert.True(IsOpen(Jump("give 1|equip|stamina 11", 1.6f)));
        // Lowering MinDrop to 1 lets the 1.3 s wait, refused above with "open air", open the sail.
        VindsailPlugin.MinDrop.Value = 1f;
        try
        {
            Assert.True(IsOpen(Jump("give 1|equip", 1.3f)));
        }
        finally
        {
            VindsailPlugin.MinDrop.Value = 2f;
        }
    }

    [Fact]
    public void TheGlideSinksAtTheTierRateGoesForwardSteersBrakesAndDives()
    {
        // With Forward released, tier 1 settles within a second to about 7.5 down and 7 forward.
        Host host = Open(1, "release Forward", "wait 1");
        Assert.Equal(-7.5f, Velocity(host.Player).y, 0.3f);
        Assert.Equal(7f, Velocity(host.Player).z, 0.3f);
        host.Do("hold Right");
        host.Do("wait 0.5");
        Assert.True(Velocity(host.Player).x > 4f && Cloth(host.Player).transform.up.x > 0.3f);
        host.Do("release Right");
        host.Do("hold Backward");
        host.Do("wait 0.5");
        Assert.True(Velocity(host.Player).z < 3f);
        float stamina = host.Player.GetStamina();
        host.Do("release Backward");
        host.Do("look -1");
        host.Do("wait 0.5");
        // The dive must both fall faster than 15 and drain more than 14 × 0.5 × 1.3 = 9.1 in the
        // half second.
        Assert.True(Velocity(host.Player).y < -15f && stamina - host.Player.GetStamina() > 14f * 0.5f * 1.3f);
    }

    [Fact]
    public void CatchAndSteerRatesBelowOneFallBackToTheirDefaults()
    {
        // Opened 9 m below the top, the fall still eases toward the sink.
        Vector3 eased = Velocity(Jump("give 1|equip", 2.2f, "hold Right", "wait 0.1").Player);
        // A CatchRate of 0 and a SteerRate of NaN must give exactly the velocity of the values 40
        // and 28 restored below.
        VindsailPlugin.CatchRate.Value = 0f;
        VindsailPlugin.SteerRate.Value = float.NaN;
        try
        {
            Assert.Equal(eased, Velocity(Jump("give 1|equip", 2.2f, "hold Right", "wait 0.1").Player));
        }
        finally
        {
            VindsailPlugin.CatchRate.Value = 40f;
            VindsailPlugin.SteerRate.Value = 28f;
        }
    }

    [Fact]
    public void TheSailClosesOnASecondPressWhenSlackAndWhenUnequipped()
    {
        Assert.False(IsOpen(Open(1, "press Jump")));
        // Stamina 12 after the cost cannot last the second of drain, so the sail closes with the
        // slack message.
        Assert.False(IsOpen(Open(1, "stamina 12", "wait 1")));
        Assert.Equal("The cloth goes slack.", MessageHud.Shown[^1]);
        Assert.False(IsOpen(Open(1, "unequip", "wait 0.02")));
    }

    [Fact]
    public void TheGlideHandsBackStillWithin125MetresOfTheGroundAndLandsUnhurt()
    {
        Host host = Open(1);
        while (IsOpen(host)) host.Do("wait 0.02");
        Assert.InRange(host.Player.transform.position.y, 1f, 1.25f);
        Assert.Equal(0f, Velocity(host.Player).y);
        Assert.True(host.Player.GetStamina() > 10f);
        host.Do("wait 1");
        Assert.True(host.Player.IsOnGround());
        Assert.Equal(100f, host.Player.m_health);
        // The same run and jump without a sail, falling for 4 s, must cost health, which is what
        // makes the unhurt landing meaningful.
        Assert.True(Play("hold Forward", "press Jump", "wait 4").Player.m_health < 100f);
    }

    [Fact]
    public void AnOpenSailHoldsBackAttacksUnlessBlockAttacksIsOff()
    {
        Host host = Open(1);
        Assert.False(host.Player.StartAttack(null, false));
        VindsailPlugin.BlockAttacks.Value = false;
        try
        {
            Assert.True(host.Player.StartAttack(null, false));
        }
        finally
        {
            VindsailPlugin.BlockAttacks.Value = true;
        }
        host.Do("press Jump");
        Assert.True(host.Player.StartAttack(null, false));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ARemoteCopyShowsTheOwnersTierAndHidesWhenTheSailIsUnequippedOrTheModDisabled(bool unequip)
    {
        // The extra 0.1 s gives the remote copy time to show the owner's tier 3.
        Host host = Jump("remote|give 3|equip", 1.6f, "wait 0.1");
        VindsailCloth remote = Cloth(host.Remote);
        Assert.True(remote.gameObject.activeSelf);
        Assert.Equal(new Color(0.55f, 0.68f, 0.74f, 1f), remote.GetComponentInChildren<MeshRenderer>(true).sharedMaterial.color);
        if (unequip) host.Do("unequip");
        else VindsailPlugin.Enabled.Value = false;
        try
        {
            host.Do("wait 0.1");
            // Both the remote cloth and the player's own must hide.
            Assert.False(remote.gameObject.activeSelf || Cloth(host.Player).gameObject.activeSelf);
        }
        finally
        {
            VindsailPlugin.Enabled.Value = true;
        }
    }

    [Fact]
    public void TheReadoutShowsTheTierAndTheSecondsOfWindLeftWhileOpen()
    {
        Host host = Open(3, "wait 0.1");
        string label = Assert.Single(GUI.Drawn);
        // Tier 3 drains 10 a second.
        Assert.Equal($"Vindsail tier 3: {host.Player.GetStamina() / 10f:0.0} s of wind", label);
        host.Do("wait 1");
        // A second's drain changes the seconds shown, so the label differs.
        Assert.NotEqual(label, Assert.Single(GUI.Drawn));
        host.Do("press Jump");
        Assert.Empty(GUI.Drawn);
    }

    [Fact]
    public void ABetterVindsailSinksSlowerGlidesFasterAndDrainsLess()
    {
        Player low = Open(1, "release Forward", "wait 1").Player;
        Vector3 lowVelocity = Velocity(low);
        float lowStamina = low.GetStamina();
        Player high = Open(4, "release Forward", "wait 1").Player;
        Assert.True(Velocity(high).y > lowVelocity.y && Velocity(high).z > lowVelocity.z && high.GetStamina() > lowStamina);
        // TierOf clamps qualities: 0 gets tier 1's values and 9 gets tier 4's.
        Assert.Equal(VindsailPlugin.TierOf(1), VindsailPlugin.TierOf(0));
        Assert.Equal(VindsailPlugin.TierOf(4), VindsailPlugin.TierOf(9));
    }
}
