/*
 * Loads the plugin once, in the static constructor, under a fresh temporary BepInEx root whose
 * config already sets DistanceMeters, with the console captured. It then drives the plugin through
 * the stub engine: enemies move around a player at the origin, and settings rows are opened,
 * toggled and slid. Results are read from the log, the config file, an AudioSource and the Windows
 * MCI device's status. The tests share that plugin, page, player and log, and xUnit runs one
 * class's tests one at a time, so a test that alters an enemy, the player, a setting or the
 * Monitor puts it back before it ends.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx;
using CellMenu;
using Player;
using UnityEngine;
using Xunit;

namespace RearAlert.Tests;

// One plugin, loaded once for the process as the chainloader does, driven through the game's
// stand-in and observed as a player would: the menu, the config file, the log and the devices.
public sealed class PluginTests
{
    private const float Frame = 1f / 60f;
    /// <summary>
    /// Collects all console output after the redirect; tests search its whole text, earlier tests'
    /// lines included.
    /// </summary>
    private static readonly StringWriter Log = new();
    private static readonly CM_PageSettings Page = new();
    private static readonly PlayerAgent Player;
    /// <summary>
    /// Snapshots taken right after Load, before any test changes the config, the log or the device.
    /// </summary>
    private static readonly string ConfigFile, Cached, LoadedLog, LoadedLength;
    private static readonly string[] LoadedConfig;

    static PluginTests()
    {
        Paths.BepInExRootPath = Directory.CreateTempSubdirectory("rear-alert").FullName;
        ConfigFile = Path.Combine(Paths.ConfigPath, "local.gtfo.rearalert.cfg");
        Cached = Path.Combine(Paths.CachePath, "RearAlert", "default-siren.mp3");
        Directory.CreateDirectory(Paths.ConfigPath);
        // A value above the plugin's range: the load test expects it rewritten as 15 by Bind's
        // clamp.
        File.WriteAllText(ConfigFile, "[Alert]\nDistanceMeters = 30\n");
        // Redirected before Load so the load messages land in Log.
        Console.SetOut(Log);
        new Plugin().Load();
        (LoadedConfig, LoadedLog, LoadedLength) = (File.ReadAllLines(ConfigFile), Log.ToString(), Mci("length"));
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
        Player = new GameObject().AddComponent<PlayerAgent>();
        Player.FPSCamera!.Forward = new Vector3(0f, 0f, 1f);
    }

    /// <summary>
    /// winmm.dll exists only on Windows, and the static constructor calls it, so every test needs
    /// Windows.
    /// </summary>
    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendStringW(string command, StringBuilder? result, int length, nint callback);

    // Asks the MCI device about the plugin's alias: empty when it is not open.
    private static string Mci(string query)
    {
        var result = new StringBuilder(32);
        mciSendStringW("status gtfo_rear_alert_mp3 " + query, result, result.Capacity, 0);
        return result.ToString();
    }

    private static void Scan(float seconds)
    {
        // Moves only the stub clock, in 1/60 s frames and without sleeping; 0.2 s is about 12
        // frames.
        for (float t = 0f; t < seconds; t += Frame) Engine.Frame(Frame);
    }

    // The player stands at the origin looking along +z, so an enemy at a negative z is behind.
    private static EnemyAgent Approach(float from, float to, int dimension = 0)
    {
        var enemy = new GameObject().AddComponent<EnemyAgent>();
        enemy.DimensionIndex = dimension;
        // Two positions with frames after each, so the plugin sees the distance change, 13 m to 11
        // m for Approach(-13, -11).
        Move(enemy, from);
        Move(enemy, to);
        return enemy;
    }

    private static void Move(EnemyAgent enemy, float z)
    {
        enemy.Position = new Vector3(0f, 0f, z);
        Scan(0.2f);
    }

    // Removes the enemies, then lets the siren end and the cooldown run out.
    private static void Calm()
    {
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>()) UnityEngine.Object.Destroy(enemy.gameObject);
        // A wall-clock wait for the MCI playback, which Scan does not advance; Scan then moves the
        // stub clock past the cooldown.
        Thread.Sleep(400);
        Scan(1.6f);
    }

    private static bool Sounds(float from, float to, int dimension = 0)
    {
        Approach(from, to, dimension);
        bool playing = Mci("mode") == "playing";
        Calm();
        return playing;
    }

    private static string[] Titles()
    {
        Scan(Frame);
        // The frame runs each LocalizedText.Update first, so these are the titles that survive the
        // game's relabelling.
        return Page.Items.Select(item => item.m_title!.text).ToArray();
    }

    private static CM_SettingsItem Row(string title)
    {
        Page.Open(eSettingsSubMenuId.Gameplay);
        return Page.Items[Array.IndexOf(Titles(), title)];
    }

    private static Monitor Restart()
    {
        // Destroy acts at once and AddComponent calls Awake, so the new Monitor is set up before
        // Restart returns.
        foreach (var monitor in UnityEngine.Object.FindObjectsOfType<Monitor>()) UnityEngine.Object.Destroy(monitor.gameObject);
        return new GameObject().AddComponent<Monitor>();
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

    [Fact]
    public void AnEnemyClosingInFromBehindSoundsTheSiren() => Assert.True(Sounds(-13f, -11f));

    [Fact]
    public void NoAlertAheadMovingAwayOutOfRangeInAnotherDimensionOutsideALevelOrWhenDead()
    {
        // In order: ahead, moving away from 9 to 11 m, closing but 16 m off, closing in dimension
        // 1 while the player is in 0, then with a dead player and in the lobby.
        Assert.False(Sounds(11f, 9f));
        Assert.False(Sounds(-9f, -11f));
        Assert.False(Sounds(-17f, -16f));
        Assert.False(Sounds(-13f, -11f, dimension: 1));
        Player.Alive = false;
        Assert.False(Sounds(-13f, -11f));
        Player.Alive = true;
        GameStateManager.CurrentStateName = eGameStateName.Lobby;
        Assert.False(Sounds(-13f, -11f));
        GameStateManager.CurrentStateName = eGameStateName.InLevel;
    }

    [Fact]
    public void AnEnemyAlertsOnceWhileBehindAndNothingSoundsWithinTheCooldown()
    {
        var first = Approach(-13f, -12f);
        Assert.Equal("playing", Mci("mode"));
        Thread.Sleep(400);
        Approach(-14f, -13f);
        // The second approach comes 400 ms after the first alert, inside the cooldown; the first
        // siren has already stopped.
        Assert.Equal("stopped", Mci("mode"));
        Scan(1.6f);
        // The cooldown is over, but the first enemy, still behind and closing, does not alert
        // again.
        Move(first, -11f);
        Assert.Equal("stopped", Mci("mode"));
        Move(first, 5f);
        // Passing in front and coming back behind re-arms the same enemy.
        Move(first, -10f);
        Move(first, -9f);
        Assert.Equal("playing", Mci("mode"));
        Calm();
    }

    [Fact]
    public void APlayersMp3IsPreferredAndOneThatMciCannotOpenFallsBackToTheTone()
    {
        var custom = Path.Combine(Paths.ConfigPath, "RearAlert", "alert.mp3");
        try
        {
            File.Copy(Cached, custom);
            Restart();
            Assert.Contains("Custom MP3 loaded: " + custom, Log.ToString());
            Assert.True(Sounds(-13f, -11f));
            // Same path, now text that MCI cannot open: the new Monitor falls back to its tone
            // AudioSource and leaves the alias closed.
            File.WriteAllText(custom, "not an MP3");
            var tone = Restart().gameObject.GetComponentsInChildren<AudioSource>(true).Single();
            Approach(-13f, -11f);
            Assert.True(tone.isPlaying);
            Assert.Equal("", Mci("mode"));
            Calm();
        }
        finally
        {
            File.Delete(custom);
            Restart();
        }
    }

    [Fact]
    public void GameplayShowsTheGamesRowsThenTheToggleAndTheVolume()
    {
        Page.Open(eSettingsSubMenuId.Gameplay);
        Assert.Equal(["Crosshair", "LookSensitivity", "TUZ SECURITY", "Громкость сирены"], Titles());
        Assert.Equal(["on", "0.5", "on", "0.65"], Page.Items.Select(item => item.Value));
    }

    [Fact]
    public void TheRowsGoToGameplayAloneLeaveTheListAsItWasAndKeepTheirTitles()
    {
        var settingsData = new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>
        {
            new(new SettingsFieldData { _Id_k__BackingField = eCellSettingID.Crosshair }.Pointer),
        };
        // Called twice with one list: the plugin's rows are not added twice, nor left in the
        // caller's list.
        Page.CreateSubmenu(eSettingsSubMenuId.Gameplay, settingsData);
        Page.CreateSubmenu(eSettingsSubMenuId.Gameplay, settingsData);
        Assert.Single(settingsData);
        // For the plugin's ids LocalizedText.Of would give a bare number, so their titles must
        // outlast UpdateText.
        foreach (var item in Page.Items) item.UpdateText();
        Assert.Equal(["Crosshair", "TUZ SECURITY", "Громкость сирены"], Titles());
        Page.Open(eSettingsSubMenuId.Audio);
        Assert.Equal(["MasterVolume"], Titles());
    }

    [Fact]
    public void TheToggleFlipsEnabledInTheConfigAndSilencesAPlayingAlert()
    {
        var row = Row("TUZ SECURITY");
        Approach(-13f, -11f);
        Assert.Equal("playing", Mci("mode"));
        // Returns the new state, false, and saves Enabled; the siren stops only on the next frame.
        Assert.False(CM_PageSettings.ToggleValue(row.m_cellSettingsId));
        Scan(Frame);
        Assert.Equal("stopped", Mci("mode"));
        Assert.Equal("off", row.Value);
        Assert.Contains("Enabled = false", File.ReadAllLines(ConfigFile));
        Assert.True(CM_PageSettings.ToggleValue(row.m_cellSettingsId));
        Calm();
        var crosshair = Row("Crosshair");
        CM_PageSettings.ToggleValue(crosshair.m_cellSettingsId);
        Assert.Equal("off", crosshair.Value);
        CM_PageSettings.ToggleValue(crosshair.m_cellSettingsId);
    }

    [Fact]
    public void TheVolumeRowIsClampedSavedAndReachesTheSirenAndTheTone()
    {
        var row = Row("Громкость сирены");
        // 1.2 is clamped to 1, in the return value and in the saved config.
        Assert.Equal(1f, CM_PageSettings.SetFloatValue(row.m_cellSettingsId, 1.2f));
        Assert.Equal("1", row.Value);
        Assert.Contains("Volume = 1", File.ReadAllLines(ConfigFile));
        CM_PageSettings.SetFloatValue(row.m_cellSettingsId, 0.3f);
        Scan(Frame);
        // MCI volume runs from 0 to 1000, so 0.3 reads back as 300 once a frame applies it.
        Assert.Equal("300", Mci("volume"));
        var monitor = UnityEngine.Object.FindObjectsOfType<Monitor>().Single();
        Assert.Equal(0.3f, monitor.gameObject.GetComponentsInChildren<AudioSource>(true).Single().volume);
        CM_PageSettings.SetFloatValue(row.m_cellSettingsId, 0.65f);
        var sensitivity = Row("LookSensitivity");
        CM_PageSettings.SetFloatValue(sensitivity.m_cellSettingsId, 0.8f);
        Assert.Equal("0.8", sensitivity.Value);
        CM_PageSettings.SetFloatValue(sensitivity.m_cellSettingsId, 0.5f);
    }
}
