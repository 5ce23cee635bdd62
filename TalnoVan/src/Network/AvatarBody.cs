/*
 * Builds a 19-point avatar outline, checks whether a supplied outline is usable, and substitutes
 * the default when it is not. Resolve relies on Valid, which bounds each point, rejects very short
 * or crossing edges, and then checks enclosed area and the left/right placement of specific
 * indices.
 */
using System;
using System.Linq;

namespace TalnoVan.Network;

public sealed record AvatarBodyMap(AvatarBodyPoint[] Points);

public static class AvatarBody
{
    public const int PointCount = 19;

    public static AvatarBodyMap Default()
    {
        AvatarBodyPoint[] points =
        [
            new(0.0f, -0.35f),
            new(0.20f, -0.25f),
            new(0.235f, -0.04f),
            new(0.17f, 0.105f),
            new(0.055f, 0.195f),
            new(0.105f, 0.215f),
            new(0.13f, 0.26f),
            new(0.30f, 0.275f),
            new(0.34f, 0.35f),
            new(0.35f, 0.49f),
            new(-0.35f, 0.49f),
            new(-0.34f, 0.35f),
            new(-0.30f, 0.275f),
            new(-0.13f, 0.26f),
            new(-0.105f, 0.215f),
            new(-0.055f, 0.195f),
            new(-0.17f, 0.105f),
            new(-0.235f, -0.04f),
            new(-0.20f, -0.25f),
        ];
        return new AvatarBodyMap(points);
    }

    /// <summary>
    /// Valid returns true for null, so the extra null test is what routes an absent map to a fresh
    /// Default().
    /// </summary>
    public static AvatarBodyMap Resolve(AvatarBodyMap? map) =>
        Valid(map) && map is not null ? map : Default();

    public static bool Valid(AvatarBodyMap? map)
    {
        // Absence means the caller will render Default().
        if (map is null) return true;
        var points = map.Points;
        // Each coordinate must be finite and within ±0.75.
        if (points is null || points.Length != PointCount) return false;
        if (points.Any(v => v is null || !float.IsFinite(v.X)
                            || !float.IsFinite(v.Y)
                            || Math.Abs(v.X) > 0.75f
                            || Math.Abs(v.Y) > 0.75f))
            return false;

        float area = 0;
        for (int i = 0; i < points.Length; i++)
        {
            var a = points[i];
            var b = points[(i + 1) % points.Length];
            // Neighbouring points closer than 0.005 (squared, 0.000025) are rejected, including
            // the closing edge from the last point back to point 0.
            if (Distance2(a, b) < 0.000025f) return false;
            // Shoelace sum, which is twice the signed area; only a positive total above 0.015
            // passes, so the winding direction matters.
            area += a.X * b.Y - b.X * a.Y;
            for (int j = i + 1; j < points.Length; j++)
            {
                // Skips edge pairs that share an endpoint: the next edge, and the last edge paired
                // with edge 0.
                if (j == i + 1 || (i == 0 && j == points.Length - 1)) continue;
                var c = points[j];
                var d = points[(j + 1) % points.Length];
                if (Intersects(a, b, c, d)) return false;
            }
        }

        const float eps = 0.06f;
        // With the default map, both neck points have Y 0.215, so the crown's -0.35 clears the
        // required 0.175.
        float centerY = (points[5].Y + points[14].Y) / 2;
        return area > 0.015f
               && points[0].Y < centerY - 0.04f
               && points[7].X > points[12].X + eps
               && points[2].X > points[17].X + 0.03f
               && points[5].X > points[14].X + 0.015f;
    }

    private static float Distance2(AvatarBodyPoint a, AvatarBodyPoint b) =>
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    private static float Cross(AvatarBodyPoint a, AvatarBodyPoint b, AvatarBodyPoint c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool Intersects(
            AvatarBodyPoint a, AvatarBodyPoint b, AvatarBodyPoint c, AvatarBodyPoint d)
    {
        float o1 = Cross(a, b, c), o2 = Cross(a, b, d);
        float o3 = Cross(c, d, a), o4 = Cross(c, d, b);
        // Counts a point as touching when it is collinear within 1e-6 and inside the segment's
        // bounding box, so touching or overlapping edges also count as intersecting.
        bool On(AvatarBodyPoint x, AvatarBodyPoint y, AvatarBodyPoint z, float cross) =>
            Math.Abs(cross) < 0.000001f
            && z.X >= Math.Min(x.X, y.X) - 0.000001f && z.X <= Math.Max(x.X, y.X) + 0.000001f
            && z.Y >= Math.Min(x.Y, y.Y) - 0.000001f && z.Y <= Math.Max(x.Y, y.Y) + 0.000001f;
        // A proper crossing needs each segment's endpoints to lie strictly on opposite sides of
        // the other segment.
        return o1 * o2 < 0 && o3 * o4 < 0 || On(a, b, c, o1) || On(a, b, d, o2)
               || On(c, d, a, o3) || On(c, d, b, o4);
    }

    /// <summary>
    /// Labels line up with Default's indices; mirrored pairs run i and 19 - i.
    /// </summary>
    public static readonly string[] Names =
    [
        "Crown",
        "Right temple",
        "Right ear",
        "Right jaw",
        "Right chin",
        "Right neck",
        "Right neck base",
        "Right shoulder",
        "Right arm",
        "Right torso",
        "Left torso",
        "Left arm",
        "Left shoulder",
        "Left neck base",
        "Left neck",
        "Left chin",
        "Left jaw",
        "Left ear",
        "Left temple",
    ];
}
