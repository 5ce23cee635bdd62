/*
 * Checks the avatar library's validation and fallback rules, the cue resale and experience level
 * calculators, and the guarded fingerprint comparison. Each test starts from a library default,
 * changes one thing with a clone, a `with` copy or a mapped array, and asserts that the validator,
 * resolver or calculator accepts or refuses it. The tests share no state.
 */
using TalnoVan.Network;
using TalnoVan.Security;

namespace TalnoVan.Tests;

public class LibraryRulesTests
{
    [Fact]
    public void BodyOutlinesMustWindOnceWithoutCrossingOrCrowding()
    {
        var points = AvatarBody.Default().Points;
        Assert.True(AvatarBody.Valid(new(points)));
        // Swapping the neighbouring points 9 and 10 is expected to make two edges of the default
        // outline cross.
        var crossing = (AvatarBodyPoint[])points.Clone();
        (crossing[9], crossing[10]) = (crossing[10], crossing[9]);
        var crowded = (AvatarBodyPoint[])points.Clone();
        // Point 1 is moved to just 0.001 right of point 0, which puts the two points too close
        // together.
        crowded[1] = new(points[0].X + 0.001f, points[0].Y);
        // Negating every X mirrors the outline and reverses its winding direction. The next
        // assertion expects Resolve to answer this refused outline with the default's points.
        var mirrored = points.Select(p => new AvatarBodyPoint(-p.X, p.Y)).ToArray();
        Assert.All([crossing, crowded, mirrored], outline => Assert.False(AvatarBody.Valid(new(outline))));
        Assert.Equal(points, AvatarBody.Resolve(new(mirrored)).Points);
    }

    [Fact]
    public void FaceGroupsDeriveBrowsUntilOneIsEdited()
    {
        var face = AvatarFace.Default();
        Assert.True(AvatarFace.Valid(face));
        // This colour has only five hex digits, so it must fail validation.
        Assert.False(AvatarFace.Valid(face with { SkinColor = "#e9b38" }));
        // The mouth is reversed and cut to four points, which changes both its order and its
        // count.
        Assert.False(AvatarFace.Valid(face with { Mouth = face.Mouth.Reverse().Take(4).ToArray() }));

        // Group 3 has no stored points here, so it is derived from the left eye. It should span
        // from the eye's first X to its seventh X and lie above the whole eye, because a smaller Y
        // is higher.
        var brow = AvatarFace.Group(face, 3);
        Assert.Equal(AvatarFace.BrowPoints, brow.Length);
        Assert.Equal(face.LeftEye[0].X, brow[0].X, 5);
        Assert.Equal(face.LeftEye[6].X, brow[^1].X, 5);
        Assert.True(brow.All(p => p.Y < face.LeftEye.Min(e => e.Y)));
        // Stored groups come back as the same array instance, not as a copy.
        Assert.Same(face.Mouth, AvatarFace.Group(face, 2));

        var raised = brow.Select(p => p with { Y = p.Y - 0.01f }).ToArray();
        var edited = AvatarFace.WithGroup(face, 3, raised);
        // Once the brow has been written, changing another group (0, the right eye) keeps the
        // written brow array and does not derive it again.
        Assert.Same(raised, AvatarFace.Group(AvatarFace.WithGroup(edited, 0, face.RightEye), 3));
        Assert.False(AvatarFace.Same(face, edited));
        // Same compares by value, so a clone matches its source and the edited face differs from
        // the default.
        Assert.True(AvatarFace.Same(edited, AvatarFace.Clone(edited)));
    }

    [Fact]
    public void CartoonPresetsAreValidAndStandInForAMissingPhoto()
    {
        // Every cartoon variant must yield both a valid body and a valid face.
        Assert.All(AvatarCartoons.Variants, v =>
            Assert.True(AvatarBody.Valid(AvatarCartoons.Body(v.Id)) && AvatarFace.Valid(AvatarFace.Cartoon(v.Id))));
        var noPhoto = new AvatarLook(CartoonId: "woman_bangs");
        Assert.Equal(AvatarCartoons.Body("woman_bangs").Points, AvatarCartoons.EffectiveBody(noPhoto).Points);
        // An unknown cartoon id falls back to the body of DefaultId.
        Assert.Equal(AvatarCartoons.Body(AvatarCartoons.DefaultId).Points, AvatarCartoons.Body("unknown").Points);
        // When a photo is set, the cartoon id is ignored: the body is the default and the face is
        // the look's own instance.
        var photo = new AvatarLook(Photo: "photo.png", CartoonId: "woman_bangs");
        Assert.Equal(AvatarBody.Default().Points, AvatarCartoons.EffectiveBody(photo).Points);
        Assert.Same(photo.Face, AvatarFace.Effective(photo));
    }

    [Fact]
    public void AccessoriesStackOnlyAsHornVariantsAndNormalizeKeepsTheFirst()
    {
        var halo = AvatarAccessories.Default("halo");
        // Two halos cannot stack. Horns with variants 1 and 2 can stack, but horns without a
        // variant cannot join variant 1.
        Assert.False(AvatarAccessories.CanAppend([halo], AvatarAccessories.Default("halo")));
        Assert.True(AvatarAccessories.CanAppend([AvatarAccessories.Default("horns", 1)], AvatarAccessories.Default("horns", 2)));
        Assert.False(AvatarAccessories.CanAppend([AvatarAccessories.Default("horns", 1)], AvatarAccessories.Default("horns")));
        Assert.Equal(0.46f, AvatarAccessories.Default("horns", 2).X);
        Assert.Throws<ArgumentException>(() => AvatarAccessories.Default("unknown"));

        var wings = AvatarAccessories.Default("angel_wings") with { Scale = 3 };
        // Normalize drops the null and the second halo and keeps the first halo in its place. The
        // wings' Scale of 3 is expected to come out as Scale 1, ScaleX 1 and ScaleY 1.2.
        var normalized = AvatarAccessories.Normalize([halo, null!, AvatarAccessories.Default("halo"), wings]);
        Assert.Equal([halo.InstanceId, wings.InstanceId], normalized.Select(p => p.InstanceId));
        Assert.Equal((1f, 1f, 1.2f), (normalized[1].Scale, normalized[1].ScaleX, normalized[1].ScaleY));
        Assert.True(AvatarAccessories.Unique(normalized));
    }

    [Fact]
    public void LegacyAccessoryBecomesAPartUnlessPartsAreGiven()
    {
        // The four legacy Accessory fields become one part. An explicit empty Parts list overrides
        // them, and a null look gives no parts.
        var look = new AvatarLook(Accessory: "sunglasses", AccessoryX: 0.1f, AccessoryY: 0.2f, AccessoryScale: 1.5f);
        var part = Assert.Single(AvatarComposition.Parts(look));
        Assert.Equal(("sunglasses", 0.1f, 0.2f, 1.5f), (part.AssetId, part.X, part.Y, part.Scale));
        Assert.Empty(AvatarComposition.Parts(look with { Parts = [] }));
        Assert.Empty(AvatarComposition.Parts(null));
    }

    [Fact]
    public void CueResaleAndExperienceLevels()
    {
        // With "premium", 25 gives 1000 chips. With "chips", 100 gives 40. A negative amount gives
        // 0.
        Assert.Equal((1_000L, 40L, 0L), (CueResale.Chips(25, "premium"), CueResale.Chips(100, "chips"), CueResale.Chips(-5, "chips")));
        // At returns the level, the progress into it and that level's requirement. The
        // requirements run 1000, 2500, 5000, 10000. So 12000 passes 1000+2500+5000=8500 and leaves
        // 3500 of 10000 at level 4. From there each requirement doubles, reaching 5,120,000 at
        // level 13.
        Assert.Equal((1, 999L, 1_000L), ExperienceProgression.At(999));
        Assert.Equal((2, 0L, 2_500L), ExperienceProgression.At(1_000));
        Assert.Equal((4, 3_500L, 10_000L), ExperienceProgression.At(12_000));
        Assert.Equal(5_120_000, ExperienceProgression.Required(13));
        // Huge totals stop at int.MaxValue rather than overflowing the level. Past the table,
        // TableRequirement answers long.MaxValue.
        Assert.Equal(int.MaxValue, ExperienceProgression.At(long.MaxValue).level);
        Assert.Equal((1_000L, long.MaxValue), (ExperienceProgression.TableRequirement(1), ExperienceProgression.TableRequirement(9)));
    }

    [Fact]
    public void GuardedFingerprintMatchesOnlyItsValue()
    {
        // Matching is exact over the bytes: a changed letter or an extra byte fails. An empty
        // value is refused at construction.
        using var fingerprint = new GuardedFingerprint("machine"u8);
        Assert.True(fingerprint.Matches("machine"u8));
        Assert.False(fingerprint.Matches("machinE"u8));
        Assert.False(fingerprint.Matches("machines"u8));
        Assert.Throws<ArgumentOutOfRangeException>(() => new GuardedFingerprint([]));
    }
}
