using System;
using BepInEx.Configuration;

/// <summary>
/// The display hints the BepInEx configuration manager reads from a setting's tags (its order, folding,
/// visibility), with the admin-only flag that the server's settings carry.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool IsAdminOnly;
    public bool? Browsable;
    public string Category;
    public bool? HideSettingName;
    public bool? HideDefaultButton;
    public Action<ConfigEntryBase> CustomDrawer;
}
