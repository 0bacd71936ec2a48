/*
 * Describes the outcome of a platform user gate check, built through three factory methods:
 * allowed, blocked with a reason, or check failed.
 */
using RalleVex.Launcher.Services;

namespace RalleVex.Launcher.Models;

public sealed class PlatformUserGateResult
{
    public bool IsAllowed { get; init; }
    public string? BlockReason { get; init; }
    public bool CheckFailed { get; init; }
    public string UserMessage { get; init; } = string.Empty;
    public string? ErrorDetail { get; init; }

    /// <summary>
    /// UserMessage stays empty for an allowed user.
    /// </summary>
    public static PlatformUserGateResult AllowedResult() => new()
    {
        IsAllowed = true
    };

    public static PlatformUserGateResult Blocked(string? blockReason) => new()
    {
        IsAllowed = false,
        BlockReason = blockReason,
        UserMessage = PlatformUserGateReasonFormatter.ToUserMessage(blockReason)
    };

    /// <summary>
    /// Sets the "check_failed" reason and CheckFailed to true, so callers can tell a failed check
    /// from a real block even though both have IsAllowed false.
    /// </summary>
    public static PlatformUserGateResult Failed(string? errorDetail) => new()
    {
        IsAllowed = false,
        BlockReason = "check_failed",
        CheckFailed = true,
        ErrorDetail = errorDetail,
        UserMessage = PlatformUserGateReasonFormatter.ToUserMessage("check_failed")
    };
}
