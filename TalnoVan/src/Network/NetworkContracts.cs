/*
 * Network avatar records, plus helpers that size a part and resolve a look's parts, falling back
 * to its single accessory fields when Parts is null.
 */
using System;
using System.Text.Json.Serialization;

namespace TalnoVan.Network;
public sealed record AvatarPart(string InstanceId, string AssetId, float X = 0, float Y = 0, float Scale = 1, float Rotation = 0, int Variant = 0, float SkewY = 0, float ScaleX = 1, float ScaleY = 1);
public sealed record AvatarLook(string Photo = "", float X = 0, float Y = 0, float Scale = 1, string Accessory = "", float AccessoryX = 0, float AccessoryY = 0, float AccessoryScale = 1, AvatarPart[]? Parts = null, float Rotation = 0, AvatarBodyMap? Body = null, bool Cartoon = false, string CartoonId = "", AvatarFaceMap? Face = null);
public static class AvatarComposition { public const int MaximumParts = 8; public const float MaximumOffset = 1.2f;
    /// <summary>
    /// Uniform Scale times the per-axis factor, so Scale 2 with ScaleX 0.5 gives width 1.
    /// </summary>
    public static float Width(AvatarPart part) => part.Scale * part.ScaleX;
    public static float Height(AvatarPart part) => part.Scale * part.ScaleY;
    /// <summary>
    /// A non-null Parts array wins even if empty; otherwise a non-empty Accessory becomes one part
    /// with a fixed instance id, and a null look yields none.
    /// </summary>
    public static AvatarPart[] Parts(AvatarLook? look) => look?.Parts ?? (string.IsNullOrEmpty(look?.Accessory) ? Array.Empty<AvatarPart>() : new[] { new AvatarPart("00000000000000000000000000000001", look!.Accessory, look.AccessoryX, look.AccessoryY, look.AccessoryScale) }); }
public sealed record AvatarOffer(string Id, string Name, int Price, string Category = "accessories");
public sealed record AvatarPurchase(string Id, string RequestId, int ExpectedPrice);
