// Stand-in for the host platform's core services (logging, storage paths, JSON files, the Cfg
// folder and the state machine registry), which the platform registers before it loads a module.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Equipment.Abstractions;
using SDM.Equipment.StateMachines;

namespace SDM.Host;

/// <summary>Writes each line to the console and keeps it, so the host can show what was logged.</summary>
public sealed class ConsoleLogService : ILogService
{
    private readonly List<string> _lines = new();

    public IReadOnlyList<string> Lines
    {
        get { lock (_lines) return _lines.ToArray(); }
    }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception? exception = null) =>
        Write("ERROR", exception is null ? message : $"{message} ({exception.Message})");

    private void Write(string level, string message)
    {
        var line = $"{level} {message}";
        lock (_lines) _lines.Add(line);
        Console.WriteLine(line);
    }
}

public sealed class StoragePathService(string dataFolder) : IStoragePathService
{
    public string GetStatePath(string area, string fileName) => Path.Combine(dataFolder, "State", area, fileName);

    public string GetHistoryPath(string area, string fileName) => Path.Combine(dataFolder, "History", area, fileName);
}

public sealed class NewtonsoftJsonStore : IJsonStore
{
    public T? ReadOrDefault<T>(string path) =>
        File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;

    /// <summary>Writes a temporary file beside the target, then replaces the target with it.</summary>
    public void WriteAtomic<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonConvert.SerializeObject(value, Formatting.Indented));
        File.Move(temporary, path, overwrite: true);
    }
}

/// <summary>Reads &lt;data&gt;/Cfg/&lt;file&gt; and takes the object at T's [CfgPath].</summary>
public sealed class CfgFile(string dataFolder) : ICfgFile
{
    public T? Load<T>(string fileName) where T : class
    {
        var path = Path.Combine(dataFolder, "Cfg", fileName);
        if (!File.Exists(path))
            return null;

        try
        {
            var root = JToken.Parse(File.ReadAllText(path));
            var cfgPath = typeof(T).GetCustomAttribute<CfgPathAttribute>()?.Path;
            var token = cfgPath is null ? root : root.SelectToken(cfgPath);
            return token is null || token.Type == JTokenType.Null ? null : token.ToObject<T>();
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException)
        {
            throw new InvalidOperationException($"{fileName} cannot be read as {typeof(T).Name}: {exception.Message}", exception);
        }
    }
}

public sealed class StateMachineRegistry : IStateMachineRegistry
{
    private readonly Dictionary<string, IDeviceStateMachine> _machines = new(StringComparer.Ordinal);

    public void Register(IDeviceStateMachine machine)
    {
        lock (_machines)
        {
            if (!_machines.TryAdd(machine.MachineId, machine))
                throw new InvalidOperationException($"State machine {machine.MachineId} is already registered.");
        }
    }

    public void Unregister(string machineId)
    {
        lock (_machines) _machines.Remove(machineId);
    }

    public IDeviceStateMachine? Find(string machineId)
    {
        lock (_machines) return _machines.GetValueOrDefault(machineId);
    }
}
