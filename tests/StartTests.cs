/*
 * Checks CommunicationInit's three outcomes. A port opens the bridge and leaves State 0, an empty
 * port prints a failure and leaves the cart NotStart, and ghost mode creates no bridge.
 */
using MedullaAdapter;
using System;
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void CommunicationInitOpensTheBridgeOrLeavesTheCartNotStarted()
    {
        var started = new DiverCartDefinition { MCUPort = "COM4" };
        started.CommunicationInit();
        Assert.Equal(0, started.State);

        // Console output is captured, then restored before asserting.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        var blank = new DiverCartDefinition { MCUPort = "" };
        blank.CommunicationInit();
        Console.SetOut(console);
        Assert.Contains("MCU Open FAILED", output.ToString());
        Assert.Equal(DiverCartDefinition.CartState.NotStart, blank.State);

        var ghost = new DiverCartDefinition { GhostMode = true };
        ghost.CommunicationInit();
        Assert.Null(ghost.Bridge);
    }
}
