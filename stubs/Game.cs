/*
 * Stand-in for the game: its settings page and rows, its state, the local player and the enemies;
 * plain, just what lets the plugin run. The host opens a submenu through CM_PageSettings.Open and
 * places the player and the enemies as components on GameObjects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;

public enum eCellSettingID { Crosshair = 1, LookSensitivity, MasterVolume }
public enum eSettingInputType { Toggle, Slider }
public enum eDisplayFloatValueAs { Number }
public enum eGameStateName { Lobby, InLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; }
}

public static class PlayerManager
{
    public static Player.PlayerAgent? GetLocalPlayerAgent() =>
        UnityEngine.Object.FindObjectsOfType<Player.PlayerAgent>().FirstOrDefault();
}

public sealed class FPSCamera
{
    public Vector3 Forward { get; set; }
}

public sealed class EnemyAgent(IntPtr pointer) : MonoBehaviour(pointer)
{
    public Vector3 Position { get; set; }
    public int DimensionIndex { get; set; }
}

namespace Player
{
    public sealed class PlayerAgent(IntPtr pointer) : MonoBehaviour(pointer)
    {
        public bool Alive { get; set; } = true;
        public FPSCamera? FPSCamera { get; set; } = new();
        public Vector3 Position { get; set; }
        public int DimensionIndex { get; set; }
    }
}

namespace CellMenu
{
    public enum eSettingsSubMenuId { Gameplay, Audio }

    public sealed class SettingsFieldData : Il2CppObjectBase
    {
        public eCellSettingID _Id_k__BackingField { get; set; }
        public eSettingInputType _Type_k__BackingField { get; set; }
        public string _Title_k__BackingField { get; set; } = "";
        public eDisplayFloatValueAs _DisplayValueAs_k__BackingField { get; set; }
    }

    // The interface type that the settings lists hold; it reads the data that its pointer names.
    public sealed class iSettingsFieldData(IntPtr pointer) : Il2CppObjectBase(pointer)
    {
        public eCellSettingID Id => Target<SettingsFieldData>()._Id_k__BackingField;
        public eSettingInputType Type => Target<SettingsFieldData>()._Type_k__BackingField;
    }

    public sealed class CM_PageSettings
    {
        private static readonly (eSettingsSubMenuId Menu, eCellSettingID Id, eSettingInputType Type)[] OwnRows =
        [
            (eSettingsSubMenuId.Gameplay, eCellSettingID.Crosshair, eSettingInputType.Toggle),
            (eSettingsSubMenuId.Gameplay, eCellSettingID.LookSensitivity, eSettingInputType.Slider),
            (eSettingsSubMenuId.Audio, eCellSettingID.MasterVolume, eSettingInputType.Slider),
        ];
        // The game's own stored settings; a toggle is on when its value is not 0.
        private static readonly Dictionary<eCellSettingID, float> Stored = new()
        {
            [eCellSettingID.Crosshair] = 1f, [eCellSettingID.LookSensitivity] = 0.5f, [eCellSettingID.MasterVolume] = 0.8f,
        };

        public List<CM_SettingsItem> Items { get; } = [];

        // Opens a submenu as a click on it does: builds the game's own fields and creates the rows.
        public void Open(eSettingsSubMenuId subMenuId)
        {
            var settingsData = new Il2CppSystem.Collections.Generic.List<iSettingsFieldData>();
            foreach (var row in OwnRows.Where(row => row.Menu == subMenuId))
                settingsData.Add(new iSettingsFieldData(new SettingsFieldData { _Id_k__BackingField = row.Id, _Type_k__BackingField = row.Type }.Pointer));
            CreateSubmenu(subMenuId, settingsData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateSubmenu(eSettingsSubMenuId subMenuId, Il2CppSystem.Collections.Generic.List<iSettingsFieldData> settingsData)
        {
            foreach (var item in Items) UnityEngine.Object.Destroy(item.gameObject);
            Items.Clear();
            foreach (var data in settingsData)
            {
                var item = new GameObject().AddComponent<CM_SettingsItem>();
                item.SetupSettingsItem(data);
                Items.Add(item);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetToggleValue(eCellSettingID setting) => Stored[setting] != 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ToggleValue(eCellSettingID setting) => (Stored[setting] = Stored[setting] != 0f ? 0f : 1f) != 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetFloatValue(eCellSettingID setting) => Stored[setting];

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float SetFloatValue(eCellSettingID setting, float value) => Stored[setting] = value;
    }

    public sealed class CM_SettingsItem(IntPtr pointer) : MonoBehaviour(pointer)
    {
        public eCellSettingID m_cellSettingsId;
        public TextMeshPro? m_title;
        private eSettingInputType _type;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetupSettingsItem(iSettingsFieldData data)
        {
            m_cellSettingsId = data.Id;
            _type = data.Type;
            m_title = gameObject.AddComponent<TextMeshPro>();
            var localized = gameObject.AddComponent<LocalizedText>();
            (localized.Label, localized.Id) = (m_title, data.Id);
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (m_title != null) m_title.text = LocalizedText.Of(m_cellSettingsId);
        }

        public string Value => _type == eSettingInputType.Toggle
            ? CM_PageSettings.GetToggleValue(m_cellSettingsId) ? "on" : "off"
            : CM_PageSettings.GetFloatValue(m_cellSettingsId).ToString("0.##", CultureInfo.InvariantCulture);
    }

    // The label's localization: each frame it writes the game's text for the id, which is the bare
    // number of an id that the game does not know.
    public sealed class LocalizedText(IntPtr pointer) : MonoBehaviour(pointer)
    {
        internal TextMeshPro Label = null!;
        internal eCellSettingID Id;

        internal static string Of(eCellSettingID id) => id.ToString();

        public void Update() => Label.text = Of(Id);
    }
}
