/*
 * Binds the alert's config entries, sets where a player's own MP3 is looked for, then starts the
 * Monitor component and the settings-menu patches. ResolveAudioPath chooses which MP3 file
 * SirenPlayer opens.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace RearAlert;

[BepInPlugin("local.gtfo.rearalert", "Rear Alert", "1.1.0")]
[BepInDependency(ForgeCore.PluginInfo.AutoPluginGuid, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<float> Radius = null!;
    internal static ConfigEntry<float> Volume = null!;
    internal static string AudioPath = null!;
    internal static ManualLogSource Logger = null!;

    public override void Load()
    {
        // Logger is assigned first because GameplaySettings and SirenPlayer log through it.
        Logger = Log;
        Enabled = Config.Bind("Alert", "Enabled", true, "Play an alert when an enemy approaches from behind.");
        // Range is 10 to 15 metres with a default of 12; Monitor reads it on every scan.
        Radius = Config.Bind("Alert", "DistanceMeters", 12f, new ConfigDescription(
            "Rear detection range in metres.", new AcceptableValueRange<float>(10f, 15f)));
        Volume = Config.Bind("Alert", "Volume", 0.65f, new ConfigDescription(
            "Alert volume.", new AcceptableValueRange<float>(0f, 1f)));
        AudioPath = Path.Combine(Paths.ConfigPath, "RearAlert", "alert.mp3");
        // Creates the RearAlert config folder so the player has a place to put alert.mp3.
        Directory.CreateDirectory(Path.GetDirectoryName(AudioPath)!);
        // The config entries and AudioPath are all set above because Monitor reads them when it
        // starts; the menu patches go in last.
        AddComponent<Monitor>();
        GameplaySettings.Install();
    }

    internal static string ResolveAudioPath()
    {
        // A player's alert.mp3 is always used in preference to the built-in siren.
        if (File.Exists(AudioPath)) return AudioPath;
        // MCI needs a filesystem path, not an assembly stream.
        // Extract the default only to cache and never overwrite the player's MP3.
        var cached = Path.Combine(Paths.CachePath, "RearAlert", "default-siren.mp3");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        using var source = typeof(Plugin).Assembly.GetManifestResourceStream("RearAlert.DefaultSiren.mp3")
            ?? throw new IOException("The built-in siren is missing.");
        // File.Create truncates any cached copy, so the embedded siren is written again each time
        // this path runs. A missing resource throws IOException instead of returning a path.
        using var output = File.Create(cached);
        source.CopyTo(output);
        return cached;
    }
}
