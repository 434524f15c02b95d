/*
 * Adds a Rear Alert on/off row and a volume row to the game's Gameplay settings submenu and
 * connects both rows to the plugin's config entries. Install applies every Harmony patch in the
 * assembly. Append adds two field descriptors while the submenu is built and removes them
 * afterwards. Title and RefreshTitle keep the fixed labels on screen. The four value patches
 * answer read, toggle and set calls for the two custom ids and pass every other id on to the game.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace RearAlert;

internal static class GameplaySettings
{
    /// <summary>
    /// Every patch below recognises the custom rows only by these two ids and leaves any other id
    /// to the game's code, so they must not match an id the game itself uses.
    /// </summary>
    private const eCellSettingID EnabledId = (eCellSettingID)191004010;
    private const eCellSettingID VolumeId = (eCellSettingID)191004011;
    private const string EnabledTitle = "TUZ SECURITY";
    private const string VolumeTitle = "Громкость сирены";

    internal static void Install()
    {
        var harmony = new Harmony("local.gtfo.rearalert.gameplay");
        try
        {
            // PatchAll applies every nested class below that carries HarmonyPatch. If one fails,
            // UnpatchSelf removes the patches already applied under this Harmony id, so the menu
            // is not left half patched, and the alert still runs without menu rows.
            harmony.PatchAll(typeof(GameplaySettings).Assembly);
        }
        catch (Exception ex)
        {
            harmony.UnpatchSelf();
            Plugin.Logger.LogWarning("Gameplay controls could not be installed: " + ex);
        }
    }

    private static void SetTitle(CellMenu.CM_SettingsItem item, eCellSettingID id)
    {
        // Only the two custom rows are retitled, and a row without a label is left alone.
        if (id is not (EnabledId or VolumeId) || item.m_title == null) return;
        item.m_title.text = id == EnabledId ? EnabledTitle : VolumeTitle;
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "CreateSubmenu")]
    private static class Append
    {
        private static void Prefix(CellMenu.eSettingsSubMenuId subMenuId, Il2CppSystem.Collections.Generic.List<CellMenu.iSettingsFieldData> settingsData, out int __state)
        {
            // A value of -1 tells Postfix that nothing was added, which is the case for any other
            // submenu or a null list.
            __state = -1;
            if (subMenuId != CellMenu.eSettingsSubMenuId.Gameplay || settingsData == null) return;
            // The count before adding marks where the custom entries begin: a list of 9 entries
            // gives __state 9, and the two rows land at indexes 9 and 10.
            __state = settingsData.Count;
            settingsData.Add(Field(EnabledId, eSettingInputType.Toggle, EnabledTitle));
            settingsData.Add(Field(VolumeId, eSettingInputType.Slider, VolumeTitle));
        }

        private static void Postfix(Il2CppSystem.Collections.Generic.List<CellMenu.iSettingsFieldData> settingsData, int __state)
        {
            if (__state < 0) return;
            // The loop walks backwards from the end to the saved start so RemoveAt does not shift
            // indexes still to be checked. Only the custom ids are removed, which returns the list
            // to what the caller passed in and keeps repeated builds from piling up rows.
            for (int i = settingsData.Count - 1; i >= __state; i--)
            {
                var id = settingsData[i].Id;
                if (id is EnabledId or VolumeId) settingsData.RemoveAt(i);
            }
            Plugin.Logger.LogInfo("Rear Alert toggle and volume added to Gameplay.");
        }

        private static CellMenu.iSettingsFieldData Field(eCellSettingID id, eSettingInputType type, string title)
        {
            // Wraps the Il2Cpp pointer of the managed SettingsFieldData in the interface type that
            // the settings list holds.
            return new CellMenu.iSettingsFieldData(new CellMenu.SettingsFieldData
            {
                _Id_k__BackingField = id,
                _Type_k__BackingField = type,
                _Title_k__BackingField = title,
                _DisplayValueAs_k__BackingField = eDisplayFloatValueAs.Number,
            }.Pointer);
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_SettingsItem), "SetupSettingsItem")]
    private static class Title
    {
        private static void Postfix(CellMenu.CM_SettingsItem __instance, CellMenu.iSettingsFieldData data)
        {
            // This runs after the game's own setup, so the title written here is the last one.
            if (data.Id is not (EnabledId or VolumeId) || __instance.m_title == null) return;
            // This game version attaches a localization component directly to the label.
            // Leaving it attached would overwrite our text.
            foreach (var behaviour in __instance.m_title.gameObject.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Matches by Il2Cpp type name, includes inactive children, and destroys
                // immediately so the component is gone before SetTitle writes the text.
                if (behaviour != null && behaviour.GetIl2CppType().Name.Contains("Localiz", StringComparison.Ordinal))
                    UnityEngine.Object.DestroyImmediate(behaviour);
            }
            SetTitle(__instance, data.Id);
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_SettingsItem), "UpdateText")]
    private static class RefreshTitle
    {
        /// <summary>
        /// The custom title is written again after every UpdateText, so a text refresh cannot bring
        /// back another label.
        /// </summary>
        private static void Postfix(CellMenu.CM_SettingsItem __instance) => SetTitle(__instance, __instance.m_cellSettingsId);
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "GetToggleValue")]
    private static class ReadToggle
    {
        private static bool Prefix(eCellSettingID setting, ref bool __result)
        {
            // Returning false skips the game's method and answers from Plugin.Enabled; any other
            // id returns true and runs the original.
            if (setting != EnabledId) return true;
            __result = Plugin.Enabled.Value;
            return false;
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "ToggleValue")]
    private static class Toggle
    {
        private static bool Prefix(eCellSettingID setting, ref bool __result)
        {
            if (setting != EnabledId) return true;
            // Flips the stored setting and reports the new state: true becomes false, and false is
            // returned.
            __result = Plugin.Enabled.Value = !Plugin.Enabled.Value;
            return false;
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "GetFloatValue")]
    private static class ReadVolume
    {
        private static bool Prefix(eCellSettingID setting, ref float __result)
        {
            if (setting != VolumeId) return true;
            __result = Plugin.Volume.Value;
            return false;
        }
    }

    [HarmonyPatch(typeof(CellMenu.CM_PageSettings), "SetFloatValue")]
    private static class WriteVolume
    {
        private static bool Prefix(eCellSettingID setting, float value, ref float __result)
        {
            if (setting != VolumeId) return true;
            // The value is clamped before it is stored, so a slider value of 1.2 is saved and
            // returned as 1.
            __result = Plugin.Volume.Value = Math.Clamp(value, 0f, 1f);
            return false;
        }
    }
}
