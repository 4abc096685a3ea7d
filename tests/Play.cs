using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Il2CppFusion;
using PelriDex;
using StandIn;
using Xunit;

// The stand-in game and the library's state are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class Chat
{
    public string Text { get; set; } = "";
}

/// <summary>Plays the game in this process, one frame at a time, as a mod's update would.</summary>
static class Play
{
    public static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Game.Frame();
            HillNet.Tick();
            Thread.Sleep(10);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Hosts here and lets the example join as player 2, until both sides are ready.</summary>
    public static Child HostWithPlayer()
    {
        int port = FreePort();
        Game.Start(GameMode.Host, port);
        var player = new Child($"join {port}");
        Until(() => player.Saw("HostReady") && HillNet.PlayerHas(2, "chat"));
        return player;
    }
}

/// <summary>The example in a child process, in a folder of its own with its QuitWatchdogSeconds.</summary>
sealed class Child : IDisposable
{
    private readonly List<string> lines = new();

    public Child(string args, int watchdogSeconds = 0)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "UserData"));
        File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), $"[PelriDex]\nQuitWatchdogSeconds = {watchdogSeconds}\n");
        Process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Example.dll")}\" {args}")
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        })!;
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        Process.BeginOutputReadLine();
    }

    public Process Process { get; }

    public void Send(string line) => Process.StandardInput.WriteLine(line);

    public int Count(string text)
    {
        lock (lines) return lines.Count(l => l.Contains(text));
    }

    public bool Saw(string text) => Count(text) > 0;

    public void Dispose()
    {
        if (!Process.HasExited) Process.Kill();
    }
}
