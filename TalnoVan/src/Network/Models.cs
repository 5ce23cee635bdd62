/*
 * Declares immutable records for login credentials, an inventory cue and an account snapshot that
 * embeds an array of those cues.
 */
namespace TalnoVan.Network;

public sealed record Credentials(string Username, string Password, string? HardwareId = null);
public sealed record InventoryCue(
    string CueId,
    int Battery,
    int PurchasePrice = 0,
    string PurchaseCurrency = "chips",
    long SellPrice = 0);
/// <summary>
/// Omitted fields default to zero revision, null avatar data, "ZZ" location codes and false flags.
/// </summary>
public sealed record AccountView(string Id, string Username, long Chips, long PremiumChips, long Experience,
    int Level, long LevelExperience, long NextLevelExperience, string EquippedCue, InventoryCue[] Inventory,
    long Revision = 0, AvatarLook? Avatar = null, string[]? AvatarInventory = null,
    string CountryCode = "ZZ", string RegionCode = "ZZ",
    bool LocationAssigned = false,
    bool BetaEnabled = false, bool PublicBeta = false, bool Suspended = false);
