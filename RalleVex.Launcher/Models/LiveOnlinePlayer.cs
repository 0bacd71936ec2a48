/*
 * Holds an immutable snapshot of an online player and their characters. Strings default to empty
 * and Characters to an empty array, so none of them starts out null.
 */
using System;
using System.Collections.Generic;

namespace RalleVex.Launcher.Models;

public sealed record LiveOnlinePlayer
{
    public string SteamId64 { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string? AvatarUrl { get; init; }
    public IReadOnlyList<PlayerCharacter> Characters { get; init; } = Array.Empty<PlayerCharacter>();
}
