/*
 * Models an avatar face as point groups for two eyes, a mouth and optional brows, and builds,
 * copies, compares and validates these maps. Faces come either from fixed per-variant cartoon
 * coordinates or from Default, which places features relative to a body outline's head points. A
 * missing brow is derived from its eye each time it is read and is never stored. Valid checks
 * point counts, a ±.75 coordinate box, the eye polygon shape and how straight the mouth and brows
 * are.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalnoVan.Network;

public sealed record AvatarFaceMap(
    AvatarBodyPoint[] LeftEye,
    AvatarBodyPoint[] RightEye,
    AvatarBodyPoint[] Mouth,
    string SkinColor = "#e9b38c",
    AvatarBodyPoint[] LeftBrow = null,
    AvatarBodyPoint[] RightBrow = null);

public static class AvatarFace
{
    public const int EyePoints = 12;
    public const int MouthPoints = 5;
    public const int BrowPoints = 5;

    /// <summary>
    /// Group 2 and every unknown number map to the mouth.
    /// </summary>
    public static AvatarBodyPoint[] Group(AvatarFaceMap map, int group) => group switch
    {
        0 => map.LeftEye,
        1 => map.RightEye,
        3 => map.LeftBrow ?? Brow(map.LeftEye),
        4 => map.RightBrow ?? Brow(map.RightEye),
        _ => map.Mouth
    };

    public static AvatarFaceMap WithGroup(AvatarFaceMap map, int group, AvatarBodyPoint[] points) => group switch
    {
        0 => map with { LeftEye = points },
        1 => map with { RightEye = points },
        3 => map with { LeftBrow = points },
        4 => map with { RightBrow = points },
        _ => map with { Mouth = points }
    };

    /// <summary>
    /// The clone gets its own point arrays, so replacing an element in one map leaves the other
    /// unchanged. Null brows stay null.
    /// </summary>
    public static AvatarFaceMap Clone(AvatarFaceMap map) => map == null ? null : map with
    {
        LeftEye = (AvatarBodyPoint[])map.LeftEye.Clone(),
        RightEye = (AvatarBodyPoint[])map.RightEye.Clone(),
        Mouth = (AvatarBodyPoint[])map.Mouth.Clone(),
        LeftBrow = map.LeftBrow == null ? null : (AvatarBodyPoint[])map.LeftBrow.Clone(),
        RightBrow = map.RightBrow == null ? null : (AvatarBodyPoint[])map.RightBrow.Clone()
    };

    /// <summary>
    /// Compares arrays element by element, where record equality would compare array references. A
    /// stored brow never matches a null one, even when it equals the derived brow.
    /// </summary>
    public static bool Same(AvatarFaceMap a, AvatarFaceMap b) =>
        ReferenceEquals(a, b) ||
        (a != null && b != null && a.SkinColor == b.SkinColor &&
         a.LeftEye.SequenceEqual(b.LeftEye) && a.RightEye.SequenceEqual(b.RightEye) &&
         a.Mouth.SequenceEqual(b.Mouth) && SamePoints(a.LeftBrow, b.LeftBrow) &&
         SamePoints(a.RightBrow, b.RightBrow));

    private static bool SamePoints(AvatarBodyPoint[] a, AvatarBodyPoint[] b) =>
        ReferenceEquals(a, b) || (a != null && b != null && a.SequenceEqual(b));

    public static AvatarFaceMap Effective(AvatarLook look) =>
        AvatarCartoons.UsesCartoon(look) ? Cartoon(look?.CartoonId) : look.Face;

    public static AvatarFaceMap Default(AvatarBodyMap body = null)
    {
        // Head width runs between outline points 2 and 17. Head height runs from top point 0 to
        // the mean of points 4 and 15. Eyes sit at .53 of that height and the mouth at .82. For a
        // width of .52, each eye is centered .104 from the middle and is .1144 wide and .0468
        // tall.
        var b = AvatarBody.Resolve(body).Points;
        float centerX = (b[2].X + b[17].X) / 2f, width = b[2].X - b[17].X;
        float eyeTop = (b[4].Y + b[15].Y) / 2f - b[0].Y, faceY = b[0].Y + eyeTop * .53f;
        var left = Eye(centerX - width * .20f, faceY, width * .22f, width * .09f);
        var right = Eye(centerX + width * .20f, faceY, width * .22f, width * .09f);
        var mouth = Lip(centerX, b[0].Y + eyeTop * .82f, width * .36f);
        return new AvatarFaceMap(left, right, mouth);
    }

    /// <summary>
    /// Each variant has hand-placed coordinates and a skin color, and unknown ids end in the last
    /// arm. Brows stay null, so they are derived from the eyes.
    /// </summary>
    public static AvatarFaceMap Cartoon(string id) => AvatarCartoons.Resolve(id).Id switch
    {
        "man_ash" => new AvatarFaceMap(CartoonEye(-.0905f, -.0928f, .0943f, .0371f),
            CartoonEye(.0920f, -.0950f, .0957f, .0386f), Lip(.0019f, .0694f, .1403f), "#fdc99a"),
        "man_locs" => new AvatarFaceMap(CartoonEye(-.0891f, -.0954f, .0913f, .0334f),
            CartoonEye(.0920f, -.0950f, .0928f, .0327f), Lip(.0004f, .0657f, .1477f), "#ab6841"),
        "woman_waves" => new AvatarFaceMap(CartoonEye(-.0868f, -.0943f, .0839f, .0297f),
            CartoonEye(.0868f, -.0939f, .0839f, .0304f), Lip(0f, .0582f, .1351f), "#c17546"),
        "woman_blonde" => new AvatarFaceMap(CartoonEye(-.0846f, -.0965f, .0824f, .0312f),
            CartoonEye(.0861f, -.0965f, .0839f, .0312f), Lip(-.0033f, .0523f, .1150f), "#fbbb91"),
        "woman_bangs" => new AvatarFaceMap(CartoonEye(-.0839f, -.0950f, .0824f, .0297f),
            CartoonEye(.0854f, -.0954f, .0824f, .0304f), Lip(-.0030f, .0516f, .1158f), "#f6ba91"),
        _ => new AvatarFaceMap(CartoonEye(-.1098f, -.0790f, .1002f, .0453f),
            CartoonEye(.0861f, -.0861f, .1017f, .0460f), Lip(-.0056f, .0842f, .1403f), "#fcc081")
    };

    private static AvatarBodyPoint[] CartoonEye(float x, float y, float w, float h) =>
        Eye(x, y, w * 1.12f, h * 1.45f);

    private static AvatarBodyPoint[] Eye(float x, float y, float w, float h)
    {
        // Traces 12 points from the left corner at index 0, over the top where Y is negative, to
        // the right corner at index 6, then back along the bottom. Brow and EyeValid rely on these
        // corner indices, and EyeValid also relies on this winding, which gives a positive area.
        float[] xs = { -.5f, -.35f, -.18f, 0, .18f, .35f, .5f, .35f, .18f, 0, -.18f, -.35f };
        float[] ys = { 0, -.32f, -.46f, -.5f, -.44f, -.28f, 0, .28f, .44f, .48f, .44f, .28f };
        return Enumerable.Range(0, EyePoints).Select(i => new AvatarBodyPoint(x + xs[i] * w, y + ys[i] * h)).ToArray();
    }

    /// <summary>
    /// Spreads five points evenly across width w centered on x, and bows the middle one by .003 in
    /// Y.
    /// </summary>
    private static AvatarBodyPoint[] Lip(float x, float y, float w) => Enumerable.Range(0, MouthPoints)
        .Select(i => new AvatarBodyPoint(x + (i / 4f - .5f) * w, y + MathF.Sin(i / 4f * MathF.PI) * .003f)).ToArray();

    /// <summary>
    /// A null map is valid. Otherwise the color must be '#' plus six hex digits, and brows are
    /// checked only when stored.
    /// </summary>
    public static bool Valid(AvatarFaceMap map) => map == null || (map.SkinColor is { Length: 7 } c &&
        c[0] == '#' && c[1..].All(Uri.IsHexDigit) && EyeValid(map.LeftEye) && EyeValid(map.RightEye) &&
        Points(map.Mouth, MouthPoints) && (map.LeftBrow == null || LineValid(map.LeftBrow, BrowPoints)) &&
        (map.RightBrow == null || LineValid(map.RightBrow, BrowPoints)) && LineValid(map.Mouth, MouthPoints));

    private static AvatarBodyPoint[] Brow(AvatarBodyPoint[] eye)
    {
        // The brow spans corner 0 to corner 6 and sits above top point 3 by .55 of the eye's
        // height. Its middle arches up a further .20 of that height. Clamping keeps it inside the
        // box that Points checks.
        float width = eye[6].X - eye[0].X;
        float height = eye.Max(p => p.Y) - eye.Min(p => p.Y);
        float baseline = eye[3].Y - height * .55f;
        return Enumerable.Range(0, BrowPoints).Select(i =>
            new AvatarBodyPoint(eye[0].X + width * i / (BrowPoints - 1), ClampCoordinate(baseline - MathF.Sin(i / 4f * MathF.PI) * height * .20f))).ToArray();
    }
    private static float ClampCoordinate(float value) => Math.Clamp(value, -.75f, .75f);

    private static bool LineValid(AvatarBodyPoint[] line, int count)
    {
        if (!Points(line, count))
        {
            return false;
        }
        var a = line[0];
        var b = line[^1];
        float cx = b.X - a.X, cy = b.Y - a.Y, lengthSquared = cx * cx + cy * cy;
        // Reject duplicate endpoints and distorted lines (< 0.01 or > 0.65 units).
        if (lengthSquared < .0001f || lengthSquared > .4225f)
        {
            return false;
        }
        // Starting at -1 lets the first point, whose t is 0, pass.
        float previous = -1;
        foreach (var p in line)
        {
            // t is the projection onto the first-to-last axis: 0 at the first point and 1 at the
            // last. It must rise by more than .001 at each step, and the perpendicular distance
            // must stay within .12.
            float t = ((p.X - a.X) * cx + (p.Y - a.Y) * cy) / lengthSquared;
            // Requires every control point to advance along the line and stay near it.
            if (t <= previous + .001f ||
                MathF.Abs(cx * (p.Y - a.Y) - cy * (p.X - a.X)) / MathF.Sqrt(lengthSquared) > .12f)
            {
                return false;
            }
            previous = t;
        }
        return true;
    }

    /// <summary>
    /// The exact count is required, so a group with extra points fails.
    /// </summary>
    private static bool Points(AvatarBodyPoint[] points, int count) =>
        points != null && points.Length == count &&
        points.All(p => p != null && float.IsFinite(p.X) && float.IsFinite(p.Y) && Math.Abs(p.X) <= .75f && Math.Abs(p.Y) <= .75f);

    private static bool EyeValid(AvatarBodyPoint[] p)
    {
        if (!Points(p, EyePoints))
        {
            return false;
        }

        // Accumulates the shoelace sum, which is twice the signed area. With Eye's winding it is
        // positive, so a reversed outline fails the final range check.
        float area = 0;
        for (int i = 0; i < p.Length; i++)
        {
            var a = p[i];
            var b = p[(i + 1) % p.Length];
            float dx = b.X - a.X, dy = b.Y - a.Y;
            // Edges shorter than .0005 fail, which catches repeated points.
            if (dx * dx + dy * dy < 2.5e-7f)
            {
                return false;
            }
            area += a.X * b.Y - b.X * a.Y;
            for (int j = i + 1; j < p.Length; j++)
            {
                // Adjacent edges, including the last edge and the first, share a vertex, so they
                // are skipped. Every other pair must not touch.
                if (j != i + 1 && (i != 0 || j != p.Length - 1) && Intersects(a, b, p[j], p[(j + 1) % p.Length]))
                {
                    return false;
                }
            }
        }
        // The corners at 0 and 6 must also be more than about .008 apart.
        float width = p[6].X - p[0].X, height = p[6].Y - p[0].Y;
        return area > 2e-5f && area < .15f && width * width + height * height > 6.4e-5f;
    }

    private static float Cross(AvatarBodyPoint a, AvatarBodyPoint b, AvatarBodyPoint c) =>
        (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    private static bool Intersects(AvatarBodyPoint a, AvatarBodyPoint b, AvatarBodyPoint c, AvatarBodyPoint d)
    {
        // Treats a collinear touch within a 1e-8 tolerance as an intersection, so edges that meet
        // at an end or overlap also fail.
        static bool On(AvatarBodyPoint x, AvatarBodyPoint y, AvatarBodyPoint z, float v) =>
            Math.Abs(v) < 1e-8f && z.X >= Math.Min(x.X, y.X) - 1e-8f && z.X <= Math.Max(x.X, y.X) + 1e-8f &&
            z.Y >= Math.Min(x.Y, y.Y) - 1e-8f && z.Y <= Math.Max(x.Y, y.Y) + 1e-8f;
        // Segments cross properly when each one's endpoints lie strictly on opposite sides of the
        // other.
        float c1 = Cross(a, b, c), c2 = Cross(a, b, d), c3 = Cross(c, d, a), c4 = Cross(c, d, b);
        return (c1 * c2 < 0 && c3 * c4 < 0) || On(a, b, c, c1) || On(a, b, d, c2) || On(c, d, a, c3) || On(c, d, b, c4);
    }
}
