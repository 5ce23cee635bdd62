/*
 * Catalogs the avatar accessories with their default offsets, and builds, checks and deduplicates
 * avatar parts from them. Find resolves an id, Default turns it into a part, CanAppend decides
 * which repeats are allowed, and Normalize and Unique apply that rule across a list.
 */
using System.Text.Json;

namespace TalnoVan.Network;

public sealed record AvatarAccessoryDefinition(string Id, string Name, string Category, float X = 0, float Y = 0);

public static class AvatarAccessories
{
    public static readonly AvatarAccessoryDefinition[] All =
    [
        new("halo", "Golden halo", "headwear", 0, -0.30f),
        new("horns", "Crimson horns", "headwear", 0, -0.32f),
        new("argentina_hat", "Argentina top hat", "headwear", 0, -0.38f),
        new("white_shirt", "White T-shirt", "clothing"),
        new("formal_suit", "Tailored suit", "clothing"),
        new("angel_wings", "Angel wings", "clothing"),
        new("black_cap", "CYLEBEX cap", "headwear", 0, -0.32f),
        new("sunglasses", "Sunglasses", "accessories", 0, -0.025f),
        new("cigarette", "Cigarette", "accessories", 0, 0.10f),
        new("visor", "Neon visor", "accessories", 0, -0.025f)
    ];

    public static AvatarAccessoryDefinition? Find(string id) => All.FirstOrDefault(a => a.Id == id);
    /// <summary>
    /// Angel wings get tighter limits than the 1.8 used for every other id, and these match the
    /// clamps in ConstrainSize.
    /// </summary>
    public static float MaximumWidth(string id) => id == "angel_wings" ? 1.0f : 1.8f;
    public static float MaximumHeight(string id) => id == "angel_wings" ? 1.2f : 1.8f;
    public static AvatarPart ConstrainSize(AvatarPart part) =>
        part.AssetId != "angel_wings" ? part : part with
        { Scale = 1.0f, ScaleX = Math.Clamp(AvatarComposition.Width(part), 0.5f, 1.0f), ScaleY = Math.Clamp(AvatarComposition.Height(part), 0.5f, 1.2f) };

    /// <summary>Each asset may appear once; horns of different nonzero variants may stack.</summary>
    public static bool CanAppend(AvatarPart[] parts, AvatarPart next) =>
        !parts.Any(p => p.AssetId == next.AssetId && (next.AssetId != "horns" || next.Variant == 0 || p.Variant == 0 || next.Variant == p.Variant));

    public static AvatarPart[] Normalize(AvatarPart[] parts)
    {
        var kept = new List<AvatarPart>();
        // Nulls and disallowed repeats are dropped, and the first occurrence wins; for example,
        // horns with variants 1, 2, 1 keep only 1 and 2.
        foreach (var p in parts) if (p is not null && CanAppend([.. kept], p)) kept.Add(ConstrainSize(p));
        return [.. kept];
    }

    /// <summary>
    /// True when each part passes CanAppend against the parts before it.
    /// </summary>
    public static bool Unique(AvatarPart[] parts) => parts
        .Select((p, i) => CanAppend([.. parts.Take(i)], p)).All(ok => ok);

    public static AvatarPart Default(string id, int variant = 0)
    {
        var d = Find(id) ?? throw new ArgumentException("Unknown accessory", nameof(id));
        // Horns are spread sideways by variant, so variant 2 sits at X 0.46; every other asset
        // uses its catalog offset.
        return new(Guid.NewGuid().ToString("N"), id, id == "horns" ? variant * 0.23f : d.X, d.Y, 1.0f, 0, variant);
    }

    /// <summary>
    /// Averages the X of points 7 and 12 and the Y of points 6 and 13, so the map needs at least 14
    /// points.
    /// </summary>
    public static AvatarBodyPoint ClothingAnchor(AvatarBodyMap map) =>
        new((map.Points[7].X + map.Points[12].X) / 2, (map.Points[6].Y + map.Points[13].Y) / 2);
}
