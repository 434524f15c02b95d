/*
 * Stand-in for ForgeCore, the plugin that this one depends on: its GUID and its query of nearby enemies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ForgeCore;

public static class PluginInfo
{
    public const string AutoPluginGuid = "ForgeCore";
}

public static class Enemies
{
    /// <summary>The live enemies within radius of center, nearest first.</summary>
    public static IEnumerable<EnemyAgent> Near(Vector3 center, float radius) =>
        Object.FindObjectsOfType<EnemyAgent>().Where(e => (e.Position - center).sqrMagnitude <= radius * radius)
            .OrderBy(e => (e.Position - center).sqrMagnitude);
}
