using DallaRex.Core.Enums;

namespace DallaRex.Core.Models;

/// <summary>
/// Model pentru setările aplicației.
/// </summary>
public class AppSettings
{
    /// <summary>Tema curentă (Dark sau Light).</summary>
    public AppTheme Theme { get; set; }

    /// <summary>Limba selectată.</summary>
    public AppLanguage Language { get; set; }

    /// <summary>Porniți automat aplicația împreună cu Windows.</summary>
    public bool StartWithWindows { get; set; }

    /// <summary>Minimizează în tray-ul sistemului în loc să închidă.</summary>
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>Creează punct de restaurare înainte de orice optimizare.</summary>
    public bool CreateRestorePointBeforeOptimization { get; set; } = true;

    /// <summary>Salvați valorile înainte de modificare pentru a permite Undo.</summary>
    public bool AutoBackupChanges { get; set; } = true;

    /// <summary>Blochează elementele cu risc critic.</summary>
    public bool SafeModeEnabled { get; set; } = true;

    /// <summary>Nivel de jurnalizare.</summary>
    public string LogLevel { get; set; } = "Information";

    /// <summary>Versiune curentă a aplicației.</summary>
    public string Version { get; set; } = "1.0.0";

    /// <summary>URL-ul publicat cu versiunile disponibile.</summary>
    public string UpdateCheckUrl { get; set; } = "https://updates.example/api/optimizer/version.json";
}
