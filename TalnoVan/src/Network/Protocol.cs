/*
 * Holds the protocol version and the shared JSON options, which use camel-case, case-insensitive
 * names and a maximum depth of 24.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace TalnoVan.Network;

public static class Protocol
{
    public const int Version = 13;

    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        MaxDepth = 24
    };
}
