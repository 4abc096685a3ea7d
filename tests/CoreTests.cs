/*
 * Tests PelriDex's Core and Patches in this process and checks the quit watchdog through a child
 * game process. The cases are a diagnostics request that still reaches every handler after one
 * throws, and method lookup by name or by parameter types that throws MissingMethodException
 * naming Type.Method when the game lacks the method.
 */
using Il2Cpp;
using Il2CppFusion;
using PelriDex;
using Xunit;

public class CoreTests
{
    [Fact]
    public void Diagnostics_RunEveryHandler_WhenOneThrows()
    {
        int ran = 0;
        Action broken = () => throw new InvalidOperationException("broken handler");
        Action counts = () => ran++;
        Core.DiagnosticsRequested += broken;
        Core.DiagnosticsRequested += counts;
        Core.RequestDiagnostics();
        // The event is static, so both handlers are removed before asserting to keep them out of
        // later tests.
        Core.DiagnosticsRequested -= broken;
        Core.DiagnosticsRequested -= counts;
        Assert.Equal(1, ran);
    }

    [Fact]
    public void Method_FindsByNameOrArguments_AndFailsLoudlyWhenTheGameLacksIt()
    {
        Assert.Equal(typeof(VehicleWinchSystem),
            Patches.Method(typeof(VehicleWinchSystem), "Despawned", new[] { typeof(NetworkRunner), typeof(bool) }).DeclaringType);
        Assert.Equal("Awake", Patches.Method(typeof(AnimalAI_Simple), "Awake").Name);
        var e = Assert.Throws<MissingMethodException>(() => Patches.Method(typeof(AnimalAI_Simple), "Fly"));
        Assert.Contains("AnimalAI_Simple.Fly", e.Message);
    }

    [Fact]
    public void Quit_WatchdogFromPreferences_EndsTheGameThatStillRuns()
    {
        using var game = new Child("solo", watchdogSeconds: 1);
        game.Send("quit");
        Assert.True(game.Process.WaitForExit(20_000));
        // A second wait, without a timeout, lets the redirected output finish arriving before Saw
        // searches it.
        game.Process.WaitForExit();
        Assert.True(game.Saw("Still running 1 s after quitting"));
    }
}
