/*
 * Describes a published release with its size and hash, and pairs a payload string with a
 * signature.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalnoVan.Network;

public sealed record ReleaseDescriptor(string Id, string Kind, string Channel, string Version, DateTimeOffset Published, string Path, long Size, string Sha256,
    string Executable, int Protocol, string MinimumLauncher = "0.1.0", string Notes = "", string IntegritySha256 = "");

public sealed record SignedRelease(string Payload, string Signature);
