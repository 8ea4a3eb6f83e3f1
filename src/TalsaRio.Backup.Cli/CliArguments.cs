namespace TalsaRio.Backup.Cli;

/// <summary>
/// The command line as `command --name value --flag`: the first word is the command ("help" when
/// there is none), and every `--name` is an option, with the next word as its value unless that
/// word is another option.
/// </summary>
internal sealed class CliArguments
{
    private readonly Dictionary<string, string?> _options;

    private CliArguments(string command, Dictionary<string, string?> options)
    {
        Command = command;
        _options = options;
    }

    public string Command { get; }

    public static CliArguments Parse(string[] args)
    {
        var hasCommand = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal);
        var options = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        for (var index = hasCommand ? 1 : 0; index < args.Length; index++)
        {
            if (!args[index].StartsWith("--", StringComparison.Ordinal) || args[index].Length == 2)
            {
                throw new ArgumentException($"Неочакван аргумент `{args[index]}`. Използвайте `help`.");
            }

            var hasValue = index + 1 < args.Length && !args[index + 1].StartsWith("--", StringComparison.Ordinal);
            options[args[index][2..]] = hasValue ? args[++index] : null;
        }

        return new CliArguments(hasCommand ? args[0].ToLowerInvariant() : "help", options);
    }

    public bool Has(string name) => _options.ContainsKey(name);

    public string? Get(string name) => _options.GetValueOrDefault(name);

    public string Require(string name) =>
        string.IsNullOrWhiteSpace(Get(name))
            ? throw new ArgumentException($"Липсва задължителната опция `--{name}`.", name)
            : Get(name)!;
}
