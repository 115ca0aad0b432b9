using SiegeChecker.Core;
using SiegeChecker.Models;
using Xunit;

namespace SiegeChecker.Tests;

public class ScanEngineTests
{
    private static Detection D(Severity s, string title = "t", string evidence = "") =>
        new() { Category = "Loaders", Title = title, Detail = "detail", Evidence = evidence, Severity = s };

    [Fact]
    public void RiskScore_WeighsBySeverityAndCapsAt100()
    {
        Assert.Equal(44, ScanEngine.RiskScore(new[] { Severity.Critical, Severity.High, Severity.Medium, Severity.Low, Severity.Info, Severity.Clean }.Select(s => D(s))));
        Assert.Equal(100, ScanEngine.RiskScore(Enumerable.Repeat(D(Severity.Critical), 5)));
    }

    [Theory]
    [InlineData(0, "CLEAN")]
    [InlineData(1, "LOW")]
    [InlineData(9, "LOW")]
    [InlineData(10, "SUSPICIOUS")]
    [InlineData(24, "SUSPICIOUS")]
    [InlineData(25, "HIGH RISK")]
    [InlineData(49, "HIGH RISK")]
    [InlineData(50, "CHEATER CAUGHT")]
    public void Verdict_BreaksAtItsBoundaries(int score, string verdict) =>
        Assert.Equal(verdict, ScanEngine.Verdict(score));

    [Fact]
    public void BuildReport_WritesHeaderFiguresAndOneBlockPerFinding()
    {
        var snap = new SystemSnapshot { IsAdmin = true, ProcessCount = 42, ExclusionCount = 3, SuspiciousExclusions = 1, SecureBoot = false };
        var ds = new List<Detection>
        {
            D(Severity.Critical, "Loader file on disk: eRpC2HXSfK.exe", string.Join("\n", Enumerable.Range(1, 8).Select(i => "line" + i))),
            D(Severity.Low, "Pathless process (review)"),
        };

        var report = ScanEngine.BuildReport(snap, ds, ScanEngine.RiskScore(ds));

        Assert.Contains(" Risk      : 27/100  [HIGH RISK]", report);
        Assert.Contains(" Findings  : 2  (crit=1, high=0, med=0)", report);
        Assert.Contains(" Admin     : True  |  Live procs: 42", report);
        Assert.Contains(" SecureBoot: OFF  |  Defender RT: n/a (unknown)", report);
        Assert.Contains(" Exclusions: 3 (1 suspicious)\n", report.ReplaceLineEndings("\n"));
        var blocks = report.ReplaceLineEndings("\n").Split("\n\n").Where(b => b.StartsWith('[')).ToList();
        Assert.Equal(2, blocks.Count);
        Assert.StartsWith("[CRITICAL] (Loaders) Loader file on disk: eRpC2HXSfK.exe", blocks[0]);
        Assert.Contains("   Do:  Kill it, delete it, reboot, rescan as Admin.", blocks[0]);
        Assert.Contains("   > line6", blocks[0]);
        Assert.DoesNotContain("line7", blocks[0]);
        Assert.StartsWith("[LOW] (Loaders) Pathless process (review)", blocks[1]);
        Assert.DoesNotContain("Do:", blocks[1]);
    }
}
