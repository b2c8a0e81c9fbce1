/*
 * Exercises LicenseService over a temp data folder holding license.json: a refused activation
 * changes nothing, the hardware id has a fixed grouped form and does not depend on the folder, a
 * stored key that does not validate for this PC grants nothing, and deactivation deletes the file.
 */
using System.Text.RegularExpressions;
using DallaRex.Core.Models;
using DallaRex.Services.Security;
using Xunit;

namespace DallaRex.Tests.Security;

public class LicenseServiceTests
{
    private readonly string _dir = TestPaths.NewTempDir();
    private string LicenseFile => Path.Combine(_dir, "license.json");

    [Fact]
    public async Task InvalidKeyLeavesThePcOnTheFreeTier()
    {
        var service = new LicenseService(_dir);
        bool raised = false;
        service.LicenseStatusChanged += (_, _) => raised = true;

        var (success, message) = await service.ActivateLicenseAsync("SO-FULL-0000-1111-2222");

        Assert.False(success);
        Assert.Equal("Cheia de licență nu corespunde acestui computer sau este invalidă.", message);
        Assert.False(service.IsPremiumActive);
        Assert.Equal(LicenseTier.Free, service.CurrentLicense.Tier);
        // A refused key writes no licence file and raises no status change.
        Assert.False(File.Exists(LicenseFile));
        Assert.False(raised);
    }

    [Fact]
    public void HardwareIdIsStableAndGrouped()
    {
        string id = new LicenseService(_dir).GetHardwareId();

        // Four groups of four uppercase hex digits.
        Assert.Matches(new Regex("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$"), id);
        // A service over another, empty folder returns the same id, so it is derived from the
        // machine, not stored in the data folder.
        Assert.Equal(id, new LicenseService(TestPaths.NewTempDir()).GetHardwareId());
    }

    [Fact]
    public void StoredLicenceThatDoesNotValidateForThisPcIsNotHonoured()
    {
        // A stored key that is not signed for this PC must not unlock premium access when the file
        // is loaded.
        File.WriteAllText(LicenseFile, "{\"LicenseKey\":\"SO-FULL-ABCD-EF01-2345\",\"ActivatedDate\":\"2026-01-01T00:00:00\"}");

        var service = new LicenseService(_dir);

        Assert.False(service.IsPremiumActive);
        Assert.False(service.CurrentLicense.CanManageSystemRestrictions);
    }

    [Fact]
    public void DeactivateDropsTheStoredLicenceAndRaisesTheChange()
    {
        // An empty JSON object is enough to give deactivation a file to delete.
        File.WriteAllText(LicenseFile, "{}");
        var service = new LicenseService(_dir);
        bool? state = null;
        service.LicenseStatusChanged += (_, active) => state = active;

        service.DeactivateLicense();

        Assert.False(File.Exists(LicenseFile));
        Assert.False(state);
        // After deactivation the current licence still carries this PC's hardware id.
        Assert.Equal(service.GetHardwareId(), service.CurrentLicense.HardwareId);
    }
}
