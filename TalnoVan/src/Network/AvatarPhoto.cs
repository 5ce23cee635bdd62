/*
 * Defines an immutable record holding one string, Png.
 */
using System.Text.Json;

namespace TalnoVan.Network;

/// <summary>
/// Records compare by value, so equal Png strings mean equal instances.
/// </summary>
public sealed record AvatarPhoto(string Png);
