using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Xunit;

namespace RearAlert.Tests;

// One plugin, loaded once for the process as the chainloader does, driven through the game's
// stand-in and observed as a player would: the menu, the config file, the log and the devices.
public sealed class PluginTests
{
    private static readonly StringWriter Log = new();
    private static readonly string ConfigFile, Cached, LoadedLog, LoadedLength;
    private static readonly string[] LoadedConfig;

    static PluginTests()
    {
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("rear-alert").FullName;
        ConfigFile = Path.Combine(Paths.ConfigPath, "local.gtfo.rearalert.cfg");
        Cached = Path.Combine(Paths.CachePath, "RearAlert", "default-siren.mp3");
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigFile, "[Alert]\nDistanceMeters = 30\n");
        Console.SetOut(Log);
        new Plugin().Load();
        (LoadedConfig, LoadedLog, LoadedLength) = (File.ReadAllLines(ConfigFile), Log.ToString(), Mci("length"));
    }

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(string command, StringBuilder? result, int length, nint callback);

    // Asks the MCI device about the plugin's alias: empty when it is not open.
    private static string Mci(string query)
    {
        var result = new StringBuilder(32);
        mciSendStringW("status gtfo_rear_alert_mp3 " + query, result, result.Capacity, 0);
        return result.ToString();
    }

    [Fact]
    public void LoadBindsTheConfigAndOpensTheBuiltInSiren()
    {
        Assert.Contains("Enabled = true", LoadedConfig);
        Assert.Contains("DistanceMeters = 15", LoadedConfig);
        Assert.Contains("Volume = 0.65", LoadedConfig);
        Assert.True(Directory.Exists(Path.Combine(Paths.ConfigPath, "RearAlert")));
        Assert.Contains("Custom MP3 loaded: " + Cached, LoadedLog);
        Assert.True(int.Parse(LoadedLength) > 0);
    }
}
