/*
 * Pairs a percentage with a stage label; Percent is not range-checked.
 */
namespace SiegeChecker.Models;

public sealed class ScanProgress
{
    public int Percent { get; set; }
    public string Stage { get; set; } = "";
}
