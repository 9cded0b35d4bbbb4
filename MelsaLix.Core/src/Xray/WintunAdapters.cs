using MelsaLix.Core.Models;

using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MelsaLix.Core.Xray;

/// <summary>
/// Адаптеры Wintun: удаление нерабочих адаптеров, оставшихся после резкого закрытия программы, и выбор свободного имени.
/// Нерабочий адаптер узнаётся по флагу проблемы в состоянии устройства.
/// </summary>
public static class WintunAdapters
{
    // Заголовок параметров установщика класса: размер заголовка и функция установщика.
    [StructLayout(LayoutKind.Sequential)]
    private struct ClassInstallHeader { public int Size; public int InstallFunction; }
    /// <summary>
    /// SetupAPI DIF_REMOVE, used both in the header and in the installer call.
    /// </summary>
    private const int DifRemove = 5;
    private const int DiRemoveDeviceGlobal = 1;
    /// <summary>
    /// DN_HAS_PROBLEM in the status returned by CM_Get_DevNode_Status.
    /// </summary>
    private const int DnHasProblem = 0x400;
    private const int ErrorInsufficientBuffer = 122;

    // INVALID_HANDLE_VALUE.
    private static readonly nint InvalidHandle = -1;

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern nint SetupDiCreateDeviceInfoList(nint classGuid, nint parent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfoW(nint set, string instanceId, nint parent, int flags, ref DeviceInfoData device);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiSetClassInstallParamsW(nint set, ref DeviceInfoData device, ref RemoveDeviceParams parameters, int size);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiCallClassInstaller(int installFunction, nint set, ref DeviceInfoData device);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out int status, out int problem, int devInst, int flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDeviceW(string deviceName, [Out] char[] target, int max);

    // Структура SP_DEVINFO_DATA.
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        /// <summary>
        /// Must hold the struct's own size before any SetupAPI call, as set in RemoveStale.
        /// </summary>
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        /// <summary>
        /// Pointer-sized, so the struct size differs between 32- and 64-bit processes;
        /// Marshal.SizeOf follows it.
        /// </summary>
        public nint Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RemoveDeviceParams
    {
        public ClassInstallHeader Header;
        public int Scope;
        public int HwProfile;
    }

    /// <summary>GUID адаптера - MD5 от его имени в UTF-8, одинаковый для одного и того же имени.</summary>
    public static Guid GuidOf(string name)
    {
        using var md5 = MD5.Create();
        // MD5 gives exactly 16 bytes, as this constructor needs. The first three GUID fields are
        // read little-endian, so the text form is not the hash's hex.
        return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(name)));
    }

    /// <summary>Идентификатор экземпляра устройства, несущего данный GUID: SWD\WINTUN\{GUID} в фигурных скобках заглавными.</summary>
    internal static string InstanceId(string name) => @"SWD\WINTUN\" + GuidOf(name).ToString("B").ToUpperInvariant();

    /// <summary>
    /// Удаляет нерабочие адаптеры Wintun с перечисленными именами и возвращает код ошибки по каждому имени (0 - удалён).
    /// </summary>
    public static IReadOnlyList<(string Name, int Error)> RemoveStale() => RemoveStale(CoreOptions.AdapterNames);

    internal static IReadOnlyList<(string Name, int Error)> RemoveStale(IEnumerable<string> names)
    {
        var result = new List<(string, int)>();
        var set = SetupDiCreateDeviceInfoList(0, 0);
        // If the list cannot be created, no name is reported.
        if (set == InvalidHandle) return result;
        try
        {
            foreach (var name in names)
            {
                var device = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                // Names with no device or a working device get no entry in the result.
                if (!SetupDiOpenDeviceInfoW(set, InstanceId(name), 0, 0, ref device) || Works(device.DevInst)) continue;
                // Удаляет устройство так же, как диспетчер устройств.
                var parameters = new RemoveDeviceParams
                {
                    Header = new ClassInstallHeader { Size = Marshal.SizeOf<ClassInstallHeader>(), InstallFunction = DifRemove },
                    Scope = DiRemoveDeviceGlobal
                };
                // The installer runs only after its parameters are set; the error code must be
                // read right after whichever call failed.
                var ok = SetupDiSetClassInstallParamsW(set, ref device, ref parameters, Marshal.SizeOf<RemoveDeviceParams>())
                         && SetupDiCallClassInstaller(DifRemove, set, ref device);
                result.Add((name, ok ? 0 : Marshal.GetLastWin32Error()));
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    /// <summary>Первое из имён, которым не занят работающий адаптер; если заняты все - имя по умолчанию.</summary>
    public static string FreeName() => CoreOptions.AdapterNames.FirstOrDefault(n => !InUse(n)) ?? CoreOptions.AdapterNames[0];

    /// <summary>
    /// Адаптер с этим именем занят, если для его GUID существует имя устройства.
    /// </summary>
    internal static bool InUse(string name) => InUse(GuidOf(name));

    internal static bool InUse(Guid adapter)
    {
        // A longer target than the buffer fails with ERROR_INSUFFICIENT_BUFFER, which still proves
        // the name exists.
        var target = new char[1024];
        return QueryDosDeviceW(adapter.ToString("B").ToUpperInvariant(), target, target.Length) > 0
            || Marshal.GetLastWin32Error() == ErrorInsufficientBuffer;
    }

    private static bool Works(int devInst)
    {
        // If the status query itself fails, the device counts as not working and is removed.
        return CM_Get_DevNode_Status(out var status, out _, devInst, 0) == 0 && (status & DnHasProblem) == 0;
    }
}
