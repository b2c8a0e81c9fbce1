using System.Threading.Tasks;
using DallaRex.Core.Models;

namespace DallaRex.Services.Tools;

public interface IFileHashService
{
    /// <summary>MD5, SHA-1, SHA-256 and SHA-512 of the file, compared with the expected hash when one is given.</summary>
    Task<FileHashItem> CalculateHashAsync(string path, string? expectedHash);
}
