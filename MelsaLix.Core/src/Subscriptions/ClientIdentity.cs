using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MelsaLix.Core.Subscriptions;

/// <summary>
/// Who this device is to the site and to subscription panels: a stable id made once and kept in
/// a file, sent with every request so a panel counts this device's place once.
/// </summary>
public sealed class ClientIdentity
{
    private readonly Lazy<byte[]> _machineSecret;

    public ClientIdentity(string deviceId)
    {
        DeviceId = deviceId;
        _machineSecret = new Lazy<byte[]>(() => SecretOf(MachineGuid(), deviceId));
    }

    /// <summary>32 lowercase hex digits.</summary>
    public string DeviceId { get; }

    public string UserAgent => $"MELSALIX/{Brand.Version} (Windows NT {Environment.OSVersion.Version})";

    /// <summary>
    /// This Windows installation and this device id together: what the saved state is sealed
    /// with, so it opens on this machine only.
    /// </summary>
    public byte[] MachineSecret => _machineSecret.Value;

    /// <summary>The id kept in the file, or a new one written there when the file is missing or holds no id.</summary>
    public static ClientIdentity ForThisMachine(string path)
    {
        try
        {
            var saved = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (saved.Length == 32 && saved.All(Uri.IsHexDigit))
                return new ClientIdentity(saved.ToLowerInvariant());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ErrorLog.Write("Не удалось прочитать идентификатор устройства", ex);
        }

        var identity = new ClientIdentity(Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, identity.DeviceId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The id still serves this run; the next start makes another.
            ErrorLog.Write("Не удалось сохранить идентификатор устройства", ex);
        }
        return identity;
    }

    /// <summary>User-Agent and the device headers by which a panel tells this device from others.</summary>
    public void Apply(HttpRequestHeaders headers)
    {
        headers.TryAddWithoutValidation("User-Agent", UserAgent);
        headers.TryAddWithoutValidation("X-HWID", DeviceId);
        headers.TryAddWithoutValidation("X-Device-OS", "Windows");
        headers.TryAddWithoutValidation("X-Ver-OS", Environment.OSVersion.Version.ToString());
    }

    internal static byte[] SecretOf(string machine, string deviceId)
    {
        using var sha = SHA256.Create();
        return sha.ComputeHash(Encoding.UTF8.GetBytes("MELSALIX\n" + machine + "\n" + deviceId));
    }

    /// <summary>The id Windows gives its installation; the computer's name where it cannot be read.</summary>
    private static string MachineGuid()
    {
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return Environment.MachineName;
        }
    }
}
