/*
 * Supplies the updater's fixed texts from one byte array that the static constructor transforms in
 * place before any member is used. Each accessor reads its own slot in CachedValues and, on the
 * first call, turns a fixed byte range into a UTF-8 string through Decode and stores it there. The
 * ranges sit end to end without gaps or overlap: index 0 takes bytes 0–22, index 1 starts at 23 =
 * 0 + 23, and so on up to index 21 at offset 347. Changing one text means changing the bytes, its
 * count and every later offset together.
 */
namespace Strings;

internal static class Messages
{
    /// <summary>
    /// After type initialization this holds the transformed bytes, so Decode reads them directly as
    /// UTF-8 without any further step.
    /// </summary>
    internal static byte[] EncodedBytes;
    /// <summary>
    /// One slot per accessor, indexed 0 to 21; a slot stays null until its accessor is first
    /// called.
    /// </summary>
    internal static string[] CachedValues;

    /// <summary>
    /// Returns the string as well as storing it, so an accessor can use it on the right of ??;
    /// because GetString never returns null, a filled slot stops later calls from decoding again.
    /// </summary>
    private static string Decode(int index, int offset, int count)
    {
        string value = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, count);
        CachedValues[index] = value;
        return value;
    }

    public static string MissingRequestMessage()
    {
        // Same pattern as every accessor below: the index picks the slot and the offset and count
        // pick the bytes, here 23 bytes from 0, ending exactly where index 1 begins.
        return CachedValues[0] ?? Decode(0, 0, 23);
    }

    public static string ExpectedReleaseKind()
    {
        return CachedValues[1] ?? Decode(1, 23, 8);
    }

    public static string ExecutableFileName()
    {
        return CachedValues[2] ?? Decode(2, 31, 25);
    }

    public static string InvalidReleaseMessage()
    {
        return CachedValues[3] ?? Decode(3, 56, 26);
    }

    public static string InvalidInstallationMessage()
    {
        return CachedValues[4] ?? Decode(4, 82, 34);
    }

    public static string ParentMismatchMessage()
    {
        return CachedValues[5] ?? Decode(5, 116, 28);
    }

    public static string StagingPrefix()
    {
        return CachedValues[6] ?? Decode(6, 144, 5);
    }

    public static string GuidFormat()
    {
        // A single byte, passed as the one-character format specifier that Guid.ToString accepts.
        return CachedValues[7] ?? Decode(7, 149, 1);
    }

    public static string FileSearchPattern()
    {
        return CachedValues[8] ?? Decode(8, 150, 6);
    }

    public static string PrimaryExtension()
    {
        return CachedValues[9] ?? Decode(9, 156, 4);
    }

    public static string SecondaryExtension()
    {
        return CachedValues[10] ?? Decode(10, 160, 4);
    }

    public static string TertiaryExtension()
    {
        return CachedValues[11] ?? Decode(11, 164, 4);
    }

    public static string BackupFolderMarker()
    {
        return CachedValues[12] ?? Decode(12, 168, 8);
    }

    public static string MarkerFilePrefix()
    {
        return CachedValues[13] ?? Decode(13, 176, 13);
    }

    public static string MarkerArgumentPrefix()
    {
        return CachedValues[14] ?? Decode(14, 189, 15);
    }

    public static string ProcessStartFailedMessage()
    {
        return CachedValues[15] ?? Decode(15, 204, 33);
    }

    public static string OldFolderSuffix()
    {
        return CachedValues[16] ?? Decode(16, 237, 8);
    }

    public static string RollbackFailedMessage()
    {
        return CachedValues[17] ?? Decode(17, 245, 69);
    }

    public static string ReleaseIdFileName()
    {
        return CachedValues[18] ?? Decode(18, 314, 17);
    }

    public static string LastUpdateFileName()
    {
        return CachedValues[19] ?? Decode(19, 331, 15);
    }

    public static string LastUpdateSeparator()
    {
        return CachedValues[20] ?? Decode(20, 346, 1);
    }

    public static string ErrorLogFileName()
    {
        return CachedValues[21] ?? Decode(21, 347, 16);
    }

    static Messages()
    {
        // Sized 22 to match the highest accessor index, 21; a new accessor needs a larger array.
        CachedValues = new string[22];
        EncodedBytes = new byte[]
        {
            231, 194, 219, 218, 199, 193, 203, 141, 215, 211, 196, 192, 210, 194, 132, 215, 223, 202, 205, 220,
            205, 203, 146, 209, 211, 198, 222, 210, 222, 210, 198, 226, 229, 249, 228, 237, 205, 250, 233, 217,
            237, 246, 242, 175, 202, 230, 241, 235, 249, 243, 253, 235, 176, 250, 228, 248, 199, 253, 245, 233,
            230, 242, 247, 225, 143, 143, 200, 156, 158, 139, 141, 153, 135, 195, 144, 128, 133, 140, 133, 130,
            159, 213, 173, 151, 141, 158, 154, 152, 210, 159, 145, 132, 152, 148, 156, 144, 184, 235, 161, 167,
            189, 187, 173, 161, 174, 162, 180, 168, 169, 169, 228, 181, 187, 175, 176, 247, 139, 177, 185, 165,
            162, 182, 179, 165, 179, 179, 244, 185, 75, 94, 70, 74, 70, 74, 94, 13, 82, 81, 79, 66, 67, 84,
            87, 11, 20, 85, 93, 78, 19, 113, 73, 83, 91, 93, 67, 27, 24, 82, 76, 80, 36, 111, 105, 125,
            32, 98, 127, 106, 44, 97, 97, 98, 109, 114, 116, 40, 111, 107, 124, 120, 106, 122, 49, 111, 119, 114,
            116, 104, 59, 58, 57, 96, 26, 15, 9, 29, 11, 66, 30, 8, 3, 7, 25, 92, 51, 23, 0, 4, 14, 30,
            28, 89, 18, 30, 9, 19, 17, 27, 21, 3, 86, 20, 27, 0, 38, 47, 104, 39, 33, 59, 108, 62, 54, 34,
            50, 53, 104, 105, 34, 36, 51, 55, 61, 61, 115, 10, 44, 57, 51, 39, 53, 53, 118, 59, 53, 32, 196, 200,
            192, 204, 220, 143, 202, 204, 203, 207, 197, 197, 134, 206, 208, 214, 154, 200, 204, 216, 204, 203, 201, 205,
            146, 208, 216, 212, 213, 220, 154, 149, 218, 249, 237, 255, 231, 224, 249, 254, 162, 245, 229, 243, 245, 238,
            235, 235, 186, 233, 253, 234, 234, 240, 238, 248, 246, 189, 246, 240, 255, 251, 241, 241, 199, 158, 152, 141,
            143, 155, 137, 195, 150, 155, 148, 141, 135, 148, 144, 200, 143, 139, 156, 152, 138, 154, 210, 137, 138, 135,
            208, 132, 134, 147, 149, 129, 175, 230, 173, 187, 188, 160, 190, 227, 182, 187, 180
        };
        // Runs once, before any accessor can read EncodedBytes, because the static constructor
        // finishes before first use of the type.
        for (int position = 0; position < EncodedBytes.Length; position++)
        {
            // Each byte is XORed with its own position and 170; the cast keeps only the low 8
            // bits, so position 256 acts like position 0, and inserting a byte changes the result
            // for every later position.
            EncodedBytes[position] = (byte)(EncodedBytes[position] ^ position ^ 170);
        }
    }
}
