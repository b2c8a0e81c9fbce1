using System;
using System.IO;

namespace DallaRex.Services.Common;

/// <summary>The app's data folder, LocalApplicationData/DallaRex: where the services keep their files by default.</summary>
internal static class AppDataFolder
{
    public static string Default { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaRex");
}
