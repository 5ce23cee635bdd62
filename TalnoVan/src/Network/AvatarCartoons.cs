/*
 * Defines the built-in cartoon avatar variants and decides, for a look, whether the cartoon
 * outline or the look's own body outline applies. Any unknown or null id falls back to the first
 * variant, which matches DefaultId.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace TalnoVan.Network;

public sealed record CartoonAvatar(string Id, string Name, bool Female, float Chin);

public static class AvatarCartoons
{
    public const string DefaultId = "man_brown";
    public const float ImageFit = .95f;
    public static readonly CartoonAvatar[] Variants =
    {
        new("man_brown", "Brown hair", false, .225f),
        new("man_ash", "Ash blond", false, .185f),
        new("man_locs", "Locs", false, .185f),
        new("woman_waves", "Wavy hair", true, .155f),
        new("woman_blonde", "Blond hair", true, .148f),
        new("woman_bangs", "Black fringe", true, .148f)
    };
    /// <summary>
    /// A null look, the cartoon flag or a missing photo each select the cartoon.
    /// </summary>
    public static bool UsesCartoon(AvatarLook look) => look == null || look.Cartoon || string.IsNullOrEmpty(look.Photo);
    /// <summary>
    /// Null is rejected, but an empty string passes alongside the listed ids.
    /// </summary>
    public static bool ValidId(string id) => id != null && (id == "" || Variants.Any(v => v.Id == id));
    public static CartoonAvatar Resolve(string id) => Variants.FirstOrDefault(v => v.Id == id) ?? Variants[0];

    public static AvatarBodyMap Body(string id)
    {
        // Builds a 19-point outline mirrored about X = 0. Only points 4 and 15 take the chin, and
        // points 5 and 14 stay at least .24, so chin .148 gives .24 and .225 gives .25.
        var c = Resolve(id).Chin;
        return new([
        new AvatarBodyPoint(0,-.448f), new AvatarBodyPoint(.235f,-.29f),
        new AvatarBodyPoint(.26f,-.07f), new AvatarBodyPoint(.185f,.075f),
        new AvatarBodyPoint(.055f,c), new AvatarBodyPoint(.145f,Math.Max(.24f,c+.025f)),
        new AvatarBodyPoint(.155f,.266f), new AvatarBodyPoint(.365f,.303f),
        new AvatarBodyPoint(.465f,.380f), new AvatarBodyPoint(.475f,.456f),
        new AvatarBodyPoint(-.475f,.456f), new AvatarBodyPoint(-.465f,.380f),
        new AvatarBodyPoint(-.365f,.303f), new AvatarBodyPoint(-.155f,.266f),
        new AvatarBodyPoint(-.145f,Math.Max(.24f,c+.025f)), new AvatarBodyPoint(-.055f,c),
        new AvatarBodyPoint(-.185f,.075f), new AvatarBodyPoint(-.26f,-.07f),
        new AvatarBodyPoint(-.235f,-.29f)]);
    }

    /// <summary>
    /// The else branch only runs for a non-null look, because UsesCartoon is true for null.
    /// </summary>
    public static AvatarBodyMap EffectiveBody(AvatarLook look) =>
        UsesCartoon(look) ? Body(look?.CartoonId) : AvatarBody.Resolve(look.Body);
}
