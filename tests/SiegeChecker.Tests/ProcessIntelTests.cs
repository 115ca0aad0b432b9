using SiegeChecker.Core;
using Xunit;

namespace SiegeChecker.Tests;

/// <summary>The file-name shape rules the Crusader, recoil and driver checks rest on.</summary>
public class ProcessIntelTests
{
    [Theory]
    [InlineData("MeRfvdgv.exe", true)]
    [InlineData("eRpC2HXSfK.exe", true)]
    [InlineData("notepad.exe", false)]
    [InlineData("CodeSharpPlus.exe", false)]
    [InlineData("Ab1.exe", false)]
    [InlineData("CLASSPNP.SYS", false)]
    public void LooksRandom_TellsTokenNamesFromWords(string name, bool expected) =>
        Assert.Equal(expected, ProcessIntel.LooksRandom(name));

    [Theory]
    [InlineData("ChromeSetup.exe", true)]
    [InlineData("CodeSharpPlus.exe", true)]
    [InlineData("MeRfvdgv.exe", false)]
    [InlineData("eRpC2HXSfK.exe", false)]
    public void LooksWordy_SeesReadableMultiWordNames(string name, bool expected) =>
        Assert.Equal(expected, ProcessIntel.LooksWordy(name));

    [Theory]
    [InlineData("sbkTK1pnTv.zip", true)]
    [InlineData("eRpC2HXSfK.exe", true)]
    [InlineData("Documents.zip", false)]
    [InlineData("MyDocuments.zip", false)]
    [InlineData("sbkTK1pnTvQx.zip", false)]
    public void LooksGenerated_WantsARandom10Or11CharStem(string name, bool expected) =>
        Assert.Equal(expected, ProcessIntel.LooksGenerated(name));

    [Theory]
    [InlineData("eRpC2HXSfK.exe", true)]
    [InlineData("QW3RTY7UIO.exe", true)]
    [InlineData("CHROMESETUP.exe", false)]
    [InlineData("eRpC2HXSfKab.exe", false)]
    [InlineData("sbkTK1pnTv.zip", false)]
    public void IsGeneratorBuild_TakesGeneratedExesOnly(string name, bool expected) =>
        Assert.Equal(expected, ProcessIntel.IsGeneratorBuild(name));

    [Fact]
    public void IsExplicitlyIgnored_SparesAFixedSetEvenWhenGeneratorShaped()
    {
        Assert.True(ProcessIntel.IsGeneratorBuild("RzSDKServer.exe"));
        Assert.True(ProcessIntel.IsExplicitlyIgnored("RzSDKServer.exe"));
        Assert.False(ProcessIntel.IsExplicitlyIgnored("eRpC2HXSfK.exe"));
    }

    [Fact]
    public void ExeInSet_MatchesWithOrWithoutExe()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "svchost.exe", "system" };
        Assert.True(ProcessIntel.ExeInSet(set, "svchost"));
        Assert.True(ProcessIntel.ExeInSet(set, "SVCHOST.EXE"));
        Assert.True(ProcessIntel.ExeInSet(set, "System.exe"));
        Assert.False(ProcessIntel.ExeInSet(set, "explorer"));
        Assert.False(ProcessIntel.ExeInSet(set, ""));
    }

    [Fact]
    public void OsQueries_AnswerSafeValuesWhenUnavailable()
    {
        Assert.Equal("?", ProcessIntel.Sha256Of("/no/such/file"));
        Assert.False(ProcessIntel.HasValidSignature("/no/such/file"));
        Assert.Equal("?", ProcessIntel.GetProcessName(-1));
        Assert.Empty(ProcessIntel.GetParentMapToolhelp()); // no Toolhelp32 off Windows
    }
}
