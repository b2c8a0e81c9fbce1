/*
 * Pure model rules with no disk or network access: licence key validation messages, capabilities
 * derived from tier and scope, the benchmark comparison texts and disk usage arithmetic.
 */
using System.Globalization;
using DallaRex.Core.Models;
using DallaRex.Core.Security;
using Xunit;

namespace DallaRex.Tests;

public class LicenseValidatorTests
{
    /// <summary>
    /// A hardware id in the grouped form used by LicenseService; none of the keys below is signed
    /// for it.
    /// </summary>
    private const string Hwid = "1A2B-3C4D-5E6F-7A8B";

    /// <summary>
    /// Blank and whitespace keys get the empty-key message, while a three-part key fails the format
    /// check before any signature check.
    /// </summary>
    [Theory]
    [InlineData("", "Cheia de licență nu poate fi goală.")]
    [InlineData("   ", "Cheia de licență nu poate fi goală.")]
    [InlineData("SO-FULL-1234", "Formatul cheii de licență este invalid.")]
    public void MalformedKeysAreRefusedWithTheirMessage(string key, string message)
    {
        var result = LicenseValidator.ValidateKey(key, Hwid);

        Assert.False(result.IsValid);
        Assert.Equal(message, result.Message);
        // A refused key leaves UserName as an empty string, not null.
        Assert.Equal(string.Empty, result.UserName);
    }

    /// <summary>
    /// Every key here has the five-part shape, even with an unknown prefix and tier, and each gets
    /// the signature message rather than the format one.
    /// </summary>
    [Theory]
    [InlineData("SO-FULL-0000-0000-0000")]
    [InlineData("SO-PROG-ABCD-EF01-2345")]
    [InlineData("SO-USBS-ABCD-EF01-2345")]
    [InlineData("SO-MSTR-ABCD-EF01-2345")]
    [InlineData("XX-NONE-ABCD-EF01-2345")]
    public void WellFormedKeyWithWrongSignatureIsRefused(string key)
    {
        var result = LicenseValidator.ValidateKey(key, Hwid);

        Assert.False(result.IsValid);
        Assert.Equal("Cheia de licență nu corespunde acestui computer sau este invalidă.", result.Message);
    }
}

public class LicenseInfoTests
{
    /// <summary>
    /// Inactive or Free grants nothing; PremiumAdmin with Full grants all three capabilities,
    /// SoftwareOnly only installers and UsbOnly only USB. System restrictions need Full.
    /// </summary>
    [Theory]
    [InlineData(false, LicenseTier.PremiumAdmin, LicenseScope.Full, false, false, false)]
    [InlineData(true, LicenseTier.Free, LicenseScope.Full, false, false, false)]
    [InlineData(true, LicenseTier.PremiumAdmin, LicenseScope.Full, true, true, true)]
    [InlineData(true, LicenseTier.PremiumAdmin, LicenseScope.SoftwareOnly, true, false, false)]
    [InlineData(true, LicenseTier.PremiumAdmin, LicenseScope.UsbOnly, false, true, false)]
    public void CapabilitiesFollowTierAndScope(bool active, LicenseTier tier, LicenseScope scope, bool installers, bool usb, bool system)
    {
        var info = new LicenseInfo { IsActive = active, Tier = tier, Scope = scope };

        // Premium access requires both an active licence and the PremiumAdmin tier.
        Assert.Equal(active && tier == LicenseTier.PremiumAdmin, info.HasPremiumAccess);
        Assert.Equal(installers, info.CanManageInstallers);
        Assert.Equal(usb, info.CanManageUsb);
        Assert.Equal(system, info.CanManageSystemRestrictions);
    }
}

public class BenchmarkAndDiskTests
{
    /// <summary>
    /// Invariant culture makes the expected strings use "." as the decimal point; xUnit builds a
    /// new instance, and so runs this, for each test.
    /// </summary>
    public BenchmarkAndDiskTests() => CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

    [Fact]
    public void ComparisonTextsShowNaGainAndFasterBoot()
    {
        // Without a Before result the text is N/A.
        Assert.Equal("N/A", new BenchmarkComparison { After = new BenchmarkResult() }.RamChangeFormatted);
        // With Before values of zero, the CPU and boot changes are reported as N/A instead of
        // being computed from a zero base.
        var zero = new BenchmarkComparison { Before = new BenchmarkResult(), After = new BenchmarkResult { CpuScore = 10, BootTimeSeconds = 20 } };
        Assert.Equal("N/A", zero.CpuChangeFormatted);
        Assert.Equal("N/A", zero.BootTimeChangeFormatted);

        var cmp = new BenchmarkComparison
        {
            Before = new BenchmarkResult { RamThroughputMbS = 200, DiskSeqReadMbS = 100, DiskSeqWriteMbS = 400, BootTimeSeconds = 30 },
            After = new BenchmarkResult { RamThroughputMbS = 250, DiskSeqReadMbS = 900, DiskSeqWriteMbS = 400, BootTimeSeconds = 25 }
        };
        // For example, 250 - 200 = +50.0 MB/s and 50 / 200 = +25.0%.
        Assert.Equal("200.0 → 250.0 (+50.0 MB/s / +25.0%)", cmp.RamChangeFormatted);
        // The disk text follows write speed, 400 → 400, even though reads rose from 100 to 900; an
        // unchanged value prints as plain 0 with no sign.
        Assert.Equal("400.0 → 400.0 (0 MB/s / 0%)", cmp.DiskChangeFormatted);
        // Boot time prints the drop in seconds, 30 - 25 = -5.0s, with no percentage.
        Assert.Equal("30.0s → 25.0s (-5.0s)", cmp.BootTimeChangeFormatted);
    }

    /// <summary>
    /// With 500 GB total and 125 free, used is 375 and 75%. Free space above the total clamps used
    /// to 0, and a zero total gives 0% rather than a division by zero.
    /// </summary>
    [Theory]
    [InlineData(500, 125, 375, 75)]
    [InlineData(100, 150, 0, 0)]
    [InlineData(0, 10, 0, 0)]
    public void DiskUsedSpaceAndPercent(double total, double free, double used, double percent)
    {
        var disk = new DiskDriveInfo { TotalSizeGb = total, FreeSpaceGb = free };

        Assert.Equal(used, disk.UsedSpaceGb);
        Assert.Equal(percent, disk.UsedPercent);
    }
}
