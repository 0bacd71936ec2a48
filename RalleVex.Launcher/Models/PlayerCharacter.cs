/*
 * Holds an immutable character record whose computed properties format money and playtime as
 * German display text.
 */
namespace RalleVex.Launcher.Models;

public sealed record PlayerCharacter
{
    public int CharacterUid { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal Cash { get; init; }
    public decimal BankAccount { get; init; }
    public int PlaytimeMinutes { get; init; }
    public string? FaceClassName { get; init; }
    public int AdminLevel { get; init; }
    public int CopLevel { get; init; }
    public int MedicLevel { get; init; }
    public int SpsLevel { get; init; }
    public int JustizLevel { get; init; }
    public bool IsOnline { get; init; }

    public decimal TotalWealth => Cash + BankAccount;
    /// <summary>
    /// The N0 format rounds to whole units, adds the current culture's group separators and appends
    /// a euro sign.
    /// </summary>
    public string TotalWealthFormatted => $"{TotalWealth:N0} €";
    public string CashFormatted => $"{Cash:N0} €";
    public string BankFormatted => $"{BankAccount:N0} €";

    public string PlaytimeFormatted
    {
        get
        {
            // Zero or negative playtime shows as "0 Min.".
            if (PlaytimeMinutes <= 0)
                return "0 Min.";

            var hours = PlaytimeMinutes / 60;
            var minutes = PlaytimeMinutes % 60;
            // Hours appear only from 60 minutes on, so 45 gives "45 Min." and 135 gives "2 Std. 15
            // Min.".
            return hours <= 0
                ? $"{minutes} Min."
                : $"{hours} Std. {minutes} Min.";
        }
    }
}
