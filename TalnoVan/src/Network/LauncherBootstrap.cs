/*
 * Response shapes that carry signed releases and a poll interval, which defaults to 300 seconds.
 */
using System.Net.Http.Json;

namespace TalnoVan.Network;

public sealed record LauncherBootstrap(SignedRelease Launcher, bool RegistrationEnabled, int PollSeconds = 300);

public sealed record LauncherReleases(SignedRelease[] Releases, bool BetaEnabled, int PollSeconds = 300);
