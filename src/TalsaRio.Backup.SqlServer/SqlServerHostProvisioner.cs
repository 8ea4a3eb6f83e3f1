/*
 * Grants NTFS access on directories so that either a SQL Server instance's logon account or the
 * backup agent's fixed service principal can work in them. For a staging directory, the server
 * name is first reduced to a Windows service name. The service's logon account is then read from
 * the registry, and built-in account aliases are mapped to names the ACL API can resolve. Both
 * grant methods create the directory if it is missing. They add the same Allow rule, which
 * subfolders and files inherit.
 */
using System.Security.AccessControl;
using System.ServiceProcess;
using Microsoft.Win32;

namespace TalsaRio.Backup.SqlServer;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class SqlServerHostProvisioner
{
    /// <summary>
    /// Fixed virtual service account that GrantBackupAgentDirectoryAccess grants rights to,
    /// whatever SQL Server instance is involved.
    /// </summary>
    public const string BackupAgentWindowsPrincipal = @"NT SERVICE\TalsaRioBackupAgent";

    /// <summary>
    /// Returns the account exactly as stored in the registry, not the normalized name used in the
    /// rule. The service lookup runs before CreateDirectory, so an unknown instance throws without
    /// leaving a new directory behind.
    /// </summary>
    public static string GrantStagingDirectoryAccess(string serverName, string stagingDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverName);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);

        var serviceAccount = ReadServiceAccount(ResolveServiceName(serverName));
        var directory = Directory.CreateDirectory(stagingDirectory);
        var security = directory.GetAccessControl(AccessControlSections.Access);
        // The rights allow listing, creating, appending, attribute changes, delete and reading
        // permissions, but not changing permissions or taking ownership. The inheritance flags
        // carry the rule to every child folder and file.
        var rule = new FileSystemAccessRule(
            NormalizeServiceAccount(serviceAccount),
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow);
        // AddAccessRule merges into the ACL already on the directory instead of replacing it, and
        // nothing reaches disk until SetAccessControl.
        security.AddAccessRule(rule);
        directory.SetAccessControl(security);
        return serviceAccount;
    }

    public static void GrantBackupAgentDirectoryAccess(string directoryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);

        // A relative path is resolved against the process's current directory before the directory
        // is created.
        var full = Path.GetFullPath(directoryPath);
        var directory = Directory.CreateDirectory(full);
        var security = directory.GetAccessControl(AccessControlSections.Access);
        var rule = new FileSystemAccessRule(
            BackupAgentWindowsPrincipal,
            FileSystemRights.ListDirectory | FileSystemRights.CreateFiles | FileSystemRights.AppendData |
            FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow);
        security.AddAccessRule(rule);
        directory.SetAccessControl(security);
    }

    /// <summary>
    /// Accepts connection strings such as "tcp:HOST\SQL2019,1433". Text up to the first colon is
    /// dropped, the part after the last backslash is kept, and anything from a comma on is cut off,
    /// giving "MSSQL$SQL2019". "HOST", "HOST\" and "HOST,1433" all map to the default
    /// "MSSQLSERVER".
    /// </summary>
    public static string ResolveServiceName(string serverName)
    {
        var value = serverName.Trim();
        var protocolSeparator = value.IndexOf(':');
        if (protocolSeparator >= 0)
            value = value[(protocolSeparator + 1)..];

        var instanceSeparator = value.LastIndexOf('\\');
        if (instanceSeparator < 0 || instanceSeparator == value.Length - 1)
            return "MSSQLSERVER";

        var rawName = value[(instanceSeparator + 1)..]
            .Split(',', 2, StringSplitOptions.TrimEntries)[0];
        return string.Equals(rawName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
            ? "MSSQLSERVER"
            : $@"MSSQL${rawName}";
    }

    private static string ReadServiceAccount(string serviceName)
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{serviceName}", false);
        // A missing service key, a non-string ObjectName or a blank one all end in the same
        // InvalidOperationException.
        if (key?.GetValue("ObjectName") is not string account || string.IsNullOrWhiteSpace(account))
            throw new InvalidOperationException($"SQL Server услугата `{serviceName}` не е намерена или няма записан service account.");

        return account;
    }

    /// <summary>
    /// Maps the registry spellings of LocalSystem, LocalService and NetworkService to their NT
    /// AUTHORITY account names. Anything else, such as a domain or virtual account, passes through
    /// trimmed.
    /// </summary>
    private static string NormalizeServiceAccount(string account)
    {
        var value = account.Trim();
        return value.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase)
            ? @"NT AUTHORITY\SYSTEM"
            : value.Equals(@"NT Authority\LocalService", StringComparison.OrdinalIgnoreCase)
                ? @"NT AUTHORITY\LOCAL SERVICE"
                : value.Equals(@"NT Authority\NetworkService", StringComparison.OrdinalIgnoreCase)
                    ? @"NT AUTHORITY\NETWORK SERVICE"
                    : value;
    }
}
