/*
 * Builds and runs the backup agent as a Windows service: it prepares a machine-wide data folder,
 * registers the agent's services as singletons and starts the background worker.
 */
using TalsaRio.Backup.Agent;
using TalsaRio.Backup.Cloud;
using TalsaRio.Backup.Core;
using TalsaRio.Backup.Infrastructure;
using TalsaRio.Backup.SqlServer;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "TalsaRioBackupAgent";
});

var programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TalsaRio Backup");
// The folder is created before any store is built, since the paths below point inside it; an
// existing folder is left as it is.
Directory.CreateDirectory(programData);
var statePath = Path.Combine(programData, "state.db");

// The job store and the audit store share one state.db file.
builder.Services.AddSingleton<IBackupJobStore>(new SqliteBackupJobStore(statePath));
builder.Services.AddSingleton<IRemoteAuditStore>(new SqliteRemoteAuditStore(statePath));
builder.Services.AddSingleton<IAgentSettingsStore>(new JsonAgentSettingsStore(Path.Combine(programData, "agent-settings.json")));
builder.Services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
builder.Services.AddSingleton<ISqlBackupProvider, SqlServerBackupProvider>();
builder.Services.AddSingleton<ArchivePackager>();
builder.Services.AddSingleton(new LocalDataResetter(programData));
builder.Services.AddSingleton<RemoteAuditLogger>();
builder.Services.AddSingleton<BackupJobProcessor>();
// RunAsync starts this worker and keeps the process running until the host stops.
builder.Services.AddHostedService<BackupAgentWorker>();

var host = builder.Build();
await host.RunAsync();
