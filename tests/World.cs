using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Seelenanker.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seelenanker.Tests;

/// <summary>
/// The one example host every test drives, started once after short settings are written to the config
/// file. Each test joins its own players at its own spot, far from the others.
/// </summary>
internal static class World
{
    internal static readonly Host Host;
    internal static readonly string StartLog;

    static World()
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg"),
            "[Gameplay]\nRescue time (seconds) = 5\nAlly revival duration (seconds) = 0.01\n");
        Host host = null;
        StartLog = Capture(() =>
        {
            host = new Host();
            host.Wait(0.05);
        });
        Host = host;
        Console.SetOut(TextWriter.Null);
    }

    internal static string Capture(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { action(); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    internal static string Run(string line)
    {
        string output = Host.Execute(line);
        Assert.False(output.StartsWith("error"), output);
        return output;
    }

    internal static Player Join(string name, float x)
    {
        Run($"join {name} {x} 0");
        return Host.Player(name);
    }

    internal static RevivalState State(Player player) => player.GetComponent<RevivalState>();
    internal static string Message(string name) => Host.Peer(name).m_hud.m_lastCenterMessage;
    internal static int Count(Player player, string item) => player.GetInventory().CountItems(item);

    internal static List<Minimap.PinData> Pins(ZNetPeer peer) =>
        (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(peer.m_minimap);

    /// <summary>Runs the action with the settings ("Key = value") changed at run time, then puts them back.</summary>
    internal static void With(string[] settings, Action action)
    {
        var entries = settings.Select(s => Host.Plugin.Config.Entries.Single(e => e.Definition.Key == s.Split('=')[0].Trim())).ToList();
        var old = entries.Select(e => e.Definition.Key + " = " + e.GetSerializedValue()).ToList();
        try
        {
            foreach (string setting in settings) Run("set " + setting);
            action();
        }
        finally
        {
            foreach (string setting in old) Run("set " + setting);
        }
    }
}
