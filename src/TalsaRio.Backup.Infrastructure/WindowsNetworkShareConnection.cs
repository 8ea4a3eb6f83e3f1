using System.ComponentModel;
using System.Runtime.InteropServices;

namespace TalsaRio.Backup.Infrastructure;

/// <summary>
/// Connects the root of a UNC archive share with explicit credentials for as long as it is held;
/// a local path, or a share without a user name, needs no connection and is left alone.
/// </summary>
public sealed class WindowsNetworkShareConnection : IDisposable
{
    private const int ResourceTypeDisk = 1;
    private readonly string? _shareRoot;

    private WindowsNetworkShareConnection(string? shareRoot)
    {
        _shareRoot = shareRoot;
    }

    public static WindowsNetworkShareConnection Connect(string directory, string? userName, string? password)
    {
        if (!directory.StartsWith(@"\\", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(userName))
        {
            return new WindowsNetworkShareConnection(null);
        }

        // \\server\share\folder is connected as \\server\share, the unit that Windows authenticates.
        string[] parts = directory[2..].Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            throw new ArgumentException("Невалиден UNC път към мрежовата папка.", nameof(directory));
        }

        string shareRoot = $@"\\{parts[0]}\{parts[1]}";
        var resource = new NetResource { Type = ResourceTypeDisk, RemoteName = shareRoot };
        int result = WNetAddConnection2(resource, password, userName, 0);
        if (result != 0)
        {
            throw new Win32Exception(result, $"Няма достъп до мрежовата папка `{shareRoot}`: {new Win32Exception(result).Message}");
        }

        return new WindowsNetworkShareConnection(shareRoot);
    }

    public void Dispose()
    {
        if (_shareRoot is not null)
        {
            WNetCancelConnection2(_shareRoot, 0, true);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string? LocalName;
        public string? RemoteName;
        public string? Comment;
        public string? Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource netResource, string? password, string? userName, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);
}
