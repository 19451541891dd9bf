/*
 * Exercises the static ICDConfigurationManager: Init on an ini file, reads of top-level and
 * section values, typed reads that fall back to the default, arrays written as indexed keys, a
 * reload after the file changes, and the flags set for a missing file. Parallel runs are turned
 * off for the assembly, so tests that each call Init on the shared static manager run one after
 * another.
 */
using DigitalId.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DigitalId.Common.Tests;

public class ConfigurationTests
{
    [Fact]
    public void ReadsSectionsTypedValuesArraysAndReloads()
    {
        var ini = Path.Combine(Directory.CreateTempSubdirectory().FullName, "test.ini");
        // BadNumber reads as no int and BadFlag as no bool, so their typed lookups below fall back
        // to the default; Issuers:0 and Issuers:1 make up one array, found both by section and key
        // and by the joined path.
        File.WriteAllText(ini, "Top=1\n[DigitalId]\nTimeout=5000\nBadNumber=5s\nDebug=true\nBadFlag=yes\nIssuers:0=A\nIssuers:1=B\n");

        ICDConfigurationManager.Init(ini);

        Assert.False(ICDConfigurationManager.InvalidIniFile);
        Assert.Equal("1", ICDConfigurationManager.GetValue("Top"));
        Assert.Equal("5000", ICDConfigurationManager.GetValueFromSection("DigitalId", "Timeout"));
        Assert.Equal("none", ICDConfigurationManager.GetValueOrDefault("DigitalId", "Missing", "none"));
        Assert.Equal(5000, ICDConfigurationManager.GetValueOrDefault("DigitalId", "Timeout", 7));
        Assert.Equal(7, ICDConfigurationManager.GetValueOrDefault("DigitalId", "BadNumber", 7));
        Assert.Equal(7, ICDConfigurationManager.GetValueOrDefault("DigitalId", "Missing", 7));
        Assert.True(ICDConfigurationManager.GetValueOrDefault("DigitalId", "Debug", false));
        Assert.False(ICDConfigurationManager.GetValueOrDefault("DigitalId", "BadFlag", false));
        Assert.Equal(new[] { "A", "B" }, ICDConfigurationManager.GetArrayFromSection("DigitalId", "Issuers"));
        Assert.Equal(new[] { "A", "B" }, ICDConfigurationManager.GetArray("DigitalId:Issuers"));

        // The rewritten file changes Timeout to 6000, and the section indexer shows the reloaded
        // value.
        File.WriteAllText(ini, "[DigitalId]\nTimeout=6000\n");
        Assert.True(ICDConfigurationManager.ReloadICDConfigurations());
        Assert.Equal("6000", ICDConfigurationManager.GetSection("DigitalId")["Timeout"]);
    }

    [Fact]
    public void MissingFileSetsInvalidIniFile()
    {
        ICDConfigurationManager.Init(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"));

        Assert.True(ICDConfigurationManager.InvalidIniFile);
        Assert.IsType<FileNotFoundException>(ICDConfigurationManager.ParserException);
        // With no file behind it, a reload returns false as well.
        Assert.False(ICDConfigurationManager.ReloadICDConfigurations());
    }
}
