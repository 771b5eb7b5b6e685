namespace BiasedFeatures;

/// <summary>
/// Plugin identity, for the BepInEx <c>[BepInPlugin]</c> and <c>[BepInDependency]</c> attributes.
/// Pull <see cref="GUID"/> into those; never write the literal again.
/// </summary>
internal static class BiasedPluginInfo
{
    /// <summary>
    /// Used as the Harmony id and the config sync id too; changing it splits the sync between
    /// versions.
    /// </summary>
    public const string GUID = "galvaNo.BiasedFeatures";
    public const string NAME = "BiasedFeatures";

    public const string VERSION = "1.0.2";

    public const string GUID_CSYNC = "com.sigurd.csync";
    public const string GUID_HOTBAR_PLUS = "FlipMods.HotbarPlus";
    public const string GUID_RESERVED_ITEM_SLOTS = "FlipMods.ReservedItemSlotCore";
}
