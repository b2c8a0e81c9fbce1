/*
 * Plain data models for a system maintenance tool. They cover per-drive disk usage with category
 * slices, a five-part health score, a JSON-ready record of a blocked install attempt, license
 * state with permission checks, and restore snapshots that keep earlier startup, service and
 * registry values. The types share no state and have almost no logic. The only computed members
 * are the disk usage figures and the license permission flags.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DallaRex.Core.Models
{
    /// <summary>
    /// One slice of a drive's usage. Nothing here ties Percent to SizeGb or checks that the slices
    /// add up to the drive total, so callers must keep those consistent.
    /// </summary>
    public class StorageCategoryBreakdown
    {
        public string CategoryName { get; set; } = string.Empty; // e.g. "Windows", "Programs", "Files", "System", "System Protection", "Recycle Bin", "Temporary Files"
        public double SizeGb { get; set; }
        public double Percent { get; set; }
        public string HexColor { get; set; } = "#00E5FF";
    }

    public class DiskDriveInfo
    {
        public string Name { get; set; } = string.Empty; // e.g. "C:", "D:"
        public string VolumeLabel { get; set; } = string.Empty;
        public double TotalSizeGb { get; set; }
        public double FreeSpaceGb { get; set; }
        /// <summary>
        /// Derived from total and free space, and the empty setter discards any assigned value.
        /// With 500 GB total and 120 GB free this gives 380 GB. If free space exceeds the total,
        /// Math.Max clamps the result to 0 instead of going negative.
        /// </summary>
        public double UsedSpaceGb { get => Math.Max(0, TotalSizeGb - FreeSpaceGb); set { } }
        /// <summary>
        /// With 380 GB used of 500 GB this gives 76. A zero or negative total returns 0 instead of
        /// dividing by zero.
        /// </summary>
        public double UsedPercent { get => TotalSizeGb > 0 ? (UsedSpaceGb / TotalSizeGb) * 100.0 : 0; set { } }
        public string DriveFormat { get; set; } = "NTFS";
        public string DriveType { get; set; } = "Fixed"; // Fixed, Removable, Network
        public bool IsSsd { get; set; } = true;
        public List<StorageCategoryBreakdown> Categories { get; set; } = new List<StorageCategoryBreakdown>();
    }

    public class HealthScoreBreakdown
    {
        /// <summary>
        /// The default of 100 equals the five 20-point defaults added together. Nothing here
        /// recomputes it when a part changes, so whoever sets the parts must update the total too.
        /// </summary>
        public int TotalScore { get; set; } = 100;
        
        // 5 Equal Weights (20 points each)
        public int StartupEfficiencyScore { get; set; } = 20;
        public string StartupEfficiencyNotes { get; set; } = string.Empty;
        
        public int StorageHealthScore { get; set; } = 20;
        public string StorageHealthNotes { get; set; } = string.Empty;
        
        public int BackgroundLoadScore { get; set; } = 20;
        public string BackgroundLoadNotes { get; set; } = string.Empty;
        
        public int SystemConfigurationScore { get; set; } = 20;
        public string SystemConfigurationNotes { get; set; } = string.Empty;
        
        public int AvailableResourcesScore { get; set; } = 20;
        public string AvailableResourcesNotes { get; set; } = string.Empty;

        public string SummaryMessage { get; set; } = string.Empty;
    }

    public class InstallAttemptLog
    {
        /// <summary>
        /// System.Text.Json writes and reads these properties under the snake_case names given in
        /// the attributes instead of the C# names.
        /// </summary>
        [JsonPropertyName("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.Now;

        [JsonPropertyName("local_ip")]
        public string LocalIp { get; set; } = string.Empty;

        [JsonPropertyName("computer_name")]
        public string ComputerName { get; set; } = string.Empty;

        [JsonPropertyName("user_name")]
        public string UserName { get; set; } = string.Empty;

        [JsonPropertyName("process_name")]
        public string ProcessName { get; set; } = string.Empty;

        [JsonPropertyName("process_path")]
        public string ProcessPath { get; set; } = string.Empty;

        [JsonPropertyName("details")]
        public string Details { get; set; } = string.Empty;

        [JsonPropertyName("app_version")]
        public string AppVersion { get; set; } = "2.8.0";

        [JsonPropertyName("action_taken")]
        public string ActionTaken { get; set; } = "Proces Blocat & Oprit Forțat";
    }

    public class LicenseInfo
    {
        public bool IsActive { get; set; }
        public LicenseTier Tier { get; set; }
        public LicenseScope Scope { get; set; }
        public string LicenseKey { get; set; } = string.Empty;
        public string RegisteredTo { get; set; } = "Free Community Edition";
        public string HardwareId { get; set; } = string.Empty;
        public DateTime? ActivatedDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string StatusMessage { get; set; } = "Versiune Gratuită";

        /// <summary>
        /// Both an active license and the PremiumAdmin tier are needed. Every permission below
        /// builds on this, so an inactive license denies all of them whatever its Scope.
        /// </summary>
        public bool HasPremiumAccess => IsActive && Tier == LicenseTier.PremiumAdmin;
        /// <summary>
        /// Full and SoftwareOnly scopes allow installer management, and UsbOnly does not.
        /// </summary>
        public bool CanManageInstallers => HasPremiumAccess && (Scope == LicenseScope.Full || Scope == LicenseScope.SoftwareOnly);
        /// <summary>
        /// Full and UsbOnly scopes allow USB management, and SoftwareOnly does not.
        /// </summary>
        public bool CanManageUsb => HasPremiumAccess && (Scope == LicenseScope.Full || Scope == LicenseScope.UsbOnly);
        /// <summary>
        /// Only the Full scope allows system restrictions.
        /// </summary>
        public bool CanManageSystemRestrictions => HasPremiumAccess && Scope == LicenseScope.Full;
    }

    public class ServiceBackupEntry
    {
        public string ServiceName { get; set; } = string.Empty;
        public string OriginalStartupType { get; set; } = string.Empty;
        public string OriginalStatus { get; set; } = string.Empty;
    }

    public class StartupBackupEntry
    {
        public string Name { get; set; } = string.Empty;
        public string Command { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
    }

    public class RegistryBackupEntry
    {
        public string KeyPath { get; set; } = string.Empty;
        public string ValueName { get; set; } = string.Empty;
        public string OriginalValue { get; set; } = string.Empty;
    }

    public class RestoreSnapshot
    {
        /// <summary>
        /// Each new snapshot gets a fresh GUID written as 32 hex digits without hyphens. A
        /// deserialized value replaces it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public string ActionName { get; set; } = "System Optimization";
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// These three lists hold the values recorded before the change, one entry per startup
        /// item, service or registry value.
        /// </summary>
        public List<StartupBackupEntry> StartupBackups { get; set; } = new List<StartupBackupEntry>();
        public List<ServiceBackupEntry> ServiceBackups { get; set; } = new List<ServiceBackupEntry>();
        public List<RegistryBackupEntry> RegistryBackups { get; set; } = new List<RegistryBackupEntry>();
        public int RestorePointId { get; set; } = -1;
        public List<string> ChangedItemSummaries { get; set; } = new List<string>();
        public string Status { get; set; } = "Active"; // Active, Restored
    }
}
