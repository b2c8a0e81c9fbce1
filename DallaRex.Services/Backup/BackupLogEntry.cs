using System;

namespace DallaRex.Services.Backup;

/// <summary>One line of the backup log; ToString() is the line shown and written to the log file.</summary>
public sealed record BackupLogEntry(DateTime Time, string Level, string Message)
{
    public override string ToString() => $"[{Time:dd.MM.yyyy HH:mm:ss}] [{Level}] {Message}";
}
