using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using MelsaLix.Core;
using MelsaLix.Core.Security;

namespace MelsaLix.App.Services;

/// <summary>
/// Keeps <see cref="AppState"/> in data\state.bin beside the program, as JSON sealed by the
/// machine vault, so the sign-in token cannot be read or carried to another machine.
/// </summary>
public sealed class StateStore
{
    private readonly MachineVault _vault;

    public StateStore(MachineVault vault) => _vault = vault;

    public static string FilePath => Path.Combine(Brand.DataDirectory, "state.bin");

    /// <summary>The saved state; a missing file, or one that cannot be read or opened, gives a fresh state.</summary>
    public AppState Load()
    {
        if (!File.Exists(FilePath)) return new AppState();
        try
        {
            return JsonSerializer.Deserialize<AppState>(_vault.Open(File.ReadAllBytes(FilePath))) ?? new AppState();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CoreException
                                       or CryptographicException or JsonException or NotSupportedException)
        {
            ErrorLog.Write(@"Не удалось прочитать data\state.bin — начинаем с чистого состояния", ex);
            return new AppState();
        }
    }

    /// <summary>Writes the state; IO and access errors reach the caller.</summary>
    public void Save(AppState state)
    {
        Directory.CreateDirectory(Brand.DataDirectory);
        File.WriteAllBytes(FilePath, _vault.Seal(JsonSerializer.SerializeToUtf8Bytes(state)));
    }
}
