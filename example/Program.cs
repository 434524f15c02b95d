/*
 * The host example: does the part of the game and of BepInEx's chainloader, and no more. It points
 * BepInEx at ./BepInEx or the first argument, loads the plugin, then runs the commands that it reads
 * from standard input (README.md lists them).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using CellMenu;
using Player;
using RearAlert;
using UnityEngine;

Paths.BepInExRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : "BepInEx");
new Plugin().Load();
var page = new CM_PageSettings();
var enemies = new List<EnemyAgent>();
string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
    CM_SettingsItem Row() => page.Items[(int)Number(1) - 1];
    switch (words.FirstOrDefault())
    {
        case "menu":
            page.Open(eSettingsSubMenuId.Gameplay);
            // One frame lets the labels' localization run before the rows are shown.
            Engine.Frame(1f / 60f);
            for (int i = 0; i < page.Items.Count; i++)
                Console.WriteLine($"{i + 1}. {page.Items[i].m_title?.text}: {page.Items[i].Value}");
            break;
        case "toggle":
            CM_PageSettings.ToggleValue(Row().m_cellSettingsId);
            Console.WriteLine(Row().Value);
            break;
        case "slide":
            CM_PageSettings.SetFloatValue(Row().m_cellSettingsId, Number(2));
            Console.WriteLine(Row().Value);
            break;
        case "player":
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            var player = PlayerManager.GetLocalPlayerAgent() ?? new GameObject().AddComponent<PlayerAgent>();
            player.Position = new Vector3(Number(1), 0f, Number(2));
            player.FPSCamera!.Forward = new Vector3(Number(3), 0f, Number(4));
            break;
        case "enemy":
            enemies.Add(new GameObject().AddComponent<EnemyAgent>());
            enemies[^1].Position = new Vector3(Number(1), 0f, Number(2));
            Console.WriteLine($"enemy {enemies.Count}");
            break;
        case "move":
            enemies[(int)Number(1) - 1].Position = new Vector3(Number(2), 0f, Number(3));
            break;
        case "wait":
            for (int frame = 0; frame < Number(1) * 60; frame++)
            {
                Engine.Frame(1f / 60f);
                Thread.Sleep(1000 / 60);
            }
            break;
    }
}
