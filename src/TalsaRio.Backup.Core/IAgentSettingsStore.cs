/*
 * Contract for loading and saving the agent's settings asynchronously, each call cancellable.
 */
namespace TalsaRio.Backup.Core;

public interface IAgentSettingsStore
{
    Task<AgentSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AgentSettings settings, CancellationToken cancellationToken = default);
}
