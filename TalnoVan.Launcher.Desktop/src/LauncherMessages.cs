/*
 * Serves fifteen fixed strings out of one static byte table. The static constructor allocates a
 * fifteen-slot cache and rewrites every table byte in place. After that, each accessor returns its
 * cached string or, on first use, has Decode turn its fixed slice of the table into UTF-8 text and
 * store it in its slot. The runtime runs the static constructor before any static member is used,
 * so no accessor can read the bytes before they are rewritten.
 */
namespace TalnoVan.Launcher.Desktop;

/// <summary>
/// Holds the launcher's own strings, kept as one byte table and decoded on demand.
/// </summary>
internal static class LauncherMessages
{
    /// <summary>
    /// Offsets and counts into this table are byte positions, not character positions, so a slice
    /// holding multi-byte characters is longer than the string it yields.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// A null slot means the string is not decoded yet, so the ?? in an accessor falls through to
    /// Decode only until its slot is filled.
    /// </summary>
    internal static string[] CachedValues;

    /// <summary>
    /// The index must be the calling accessor's own slot; passing another index would cache this
    /// slice's text under a different accessor.
    /// </summary>
    private static string Decode(int index, int offset, int count)
    {
        string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, count);
        CachedValues[index] = value;
        return value;
    }

    /// <summary>
    /// Each accessor's offset and count mark a contiguous slice, from 0 to 339.
    /// </summary>
    public static string HealthArgumentPrefix()
    {
        return CachedValues[0] ?? Decode(0, 0, 17);
    }

    public static string InvalidHealthJobMessage()
    {
        // Each offset is the previous offset plus the previous count: 0 + 17 = 17 here, 17 + 36 =
        // 53 for the next accessor, so changing one count shifts every later offset.
        return CachedValues[1] ?? Decode(1, 17, 36);
    }

    public static string HealthEnvironmentVariable()
    {
        return CachedValues[2] ?? Decode(2, 53, 17);
    }

    public static string HealthTempFolderPrefix()
    {
        return CachedValues[3] ?? Decode(3, 70, 16);
    }

    public static string ExpectedManifestKind()
    {
        return CachedValues[4] ?? Decode(4, 86, 8);
    }

    public static string InvalidInstallationMessage()
    {
        return CachedValues[5] ?? Decode(5, 94, 54);
    }

    public static string ProbeElementName()
    {
        return CachedValues[6] ?? Decode(6, 148, 12);
    }

    public static string ProbeFailedMessage()
    {
        return CachedValues[7] ?? Decode(7, 160, 33);
    }

    public static string HealthResultSuffix()
    {
        return CachedValues[8] ?? Decode(8, 193, 7);
    }

    public static string HealthPassedResult()
    {
        return CachedValues[9] ?? Decode(9, 200, 6);
    }

    public static string HealthFailedResult()
    {
        return CachedValues[10] ?? Decode(10, 206, 6);
    }

    public static string StartFailedMessage()
    {
        return CachedValues[11] ?? Decode(11, 212, 61);
    }

    public static string StartFailedCaption()
    {
        return CachedValues[12] ?? Decode(12, 273, 17);
    }

    public static string MutexNamePrefix()
    {
        return CachedValues[13] ?? Decode(13, 290, 17);
    }

    public static string AlreadyRunningMessage()
    {
        return CachedValues[14] ?? Decode(14, 307, 32);
    }

    /// <summary>
    /// The cache size must match the number of accessors, indices 0 to 14.
    /// </summary>
    static LauncherMessages()
    {
        CachedValues = new string[15];
        EncodedBytes = new byte[]
        {
            112, 113, 45, 59, 53, 61, 58, 41, 48, 121, 63, 51, 48, 60, 39, 58, 112, 24, 39, 43,
            105, 58, 46, 38, 32, 37, 52, 35, 97, 40, 38, 35, 17, 8, 23, 94, 19, 23, 25, 90,
            2, 21, 4, 86, 3, 21, 25, 23, 14, 24, 10, 10, 71, 63, 40, 62, 58, 40, 38, 51,
            47, 35, 43, 39, 79, 67, 91, 95, 77, 89, 79, 123, 121, 122, 120, 64, 112, 126, 62, 122,
            104, 109, 99, 122, 97, 37, 103, 107, 112, 106, 100, 110, 100, 114, 87, 106, 88, 28, 83, 95,
            76, 86, 88, 82, 80, 70, 23, 80, 88, 92, 86, 65, 13, 72, 64, 14, 71, 71, 95, 10,
            72, 69, 83, 69, 73, 0, 87, 74, 180, 175, 255, 178, 184, 173, 181, 185, 189, 177, 165, 246,
            167, 181, 161, 161, 164, 163, 161, 224, 136, 171, 191, 163, 170, 170, 133, 179, 181, 180, 172, 172,
            169, 148, 154, 222, 149, 153, 142, 148, 150, 156, 146, 132, 209, 135, 154, 156, 137, 131, 152, 206,
            141, 129, 143, 202, 139, 139, 147, 198, 141, 143, 130, 134, 179, 178, 237, 251, 234, 237, 247, 238,
            229, 245, 228, 229, 244, 244, 245, 243, 228, 224, 234, 234, 221, 224, 238, 170, 233, 229, 242, 232,
            226, 232, 230, 240, 157, 213, 209, 205, 205, 217, 215, 214, 212, 192, 222, 217, 223, 144, 218, 193,
            141, 200, 206, 195, 200, 207, 206, 206, 139, 132, 245, 195, 200, 206, 208, 214, 60, 48, 51, 126,
            45, 48, 62, 122, 57, 53, 34, 56, 50, 56, 54, 32, 99, 24, 46, 34, 39, 39, 29, 43,
            43, 100, 11, 39, 52, 46, 32, 42, 24, 14, 43, 31, 21, 22, 20, 44, 20, 26, 59, 23,
            4, 30, 16, 26, 8, 30, 66, 58, 1, 13, 75, 6, 4, 17, 9, 5, 9, 5, 17, 66,
            116, 111, 63, 127, 117, 106, 126, 123, 113, 109, 55, 100, 100, 126, 125, 123, 99, 107, 33
        };
        // The table is transformed in place once, before any accessor runs.
        for (int position = 0; position < EncodedBytes.Length; position++)
        {
            // The int result is cast to byte, which keeps only the low 8 bits, so the mask repeats
            // every 256 positions; position 300 uses (300 - 256) ^ 93 = 44 ^ 93 = 113. XOR undoes
            // itself, so running this loop a second time would give back the stored values and the
            // accessors would return different text.
            EncodedBytes[position] = (byte)(EncodedBytes[position] ^ position ^ 93);
        }
    }
}
