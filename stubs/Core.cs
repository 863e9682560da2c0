// Stand-in for the host platform's core SDK contracts (SDM.Core.Abstractions, SDM.Core.Cfg): only
// the members that the plug-in calls. The host stand-in implements them.
namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception? exception = null);
    }

    public interface IStoragePathService
    {
        /// <summary>&lt;data&gt;/State/&lt;area&gt;/&lt;fileName&gt;.</summary>
        string GetStatePath(string area, string fileName);

        /// <summary>&lt;data&gt;/History/&lt;area&gt;/&lt;fileName&gt;.</summary>
        string GetHistoryPath(string area, string fileName);
    }

    public interface IJsonStore
    {
        /// <summary>Default for a missing file; read and parse errors reach the caller.</summary>
        T? ReadOrDefault<T>(string path);

        void WriteAtomic<T>(string path, T value);
    }
}

namespace SDM.Core.Cfg
{
    /// <summary>The path of a configuration class's object inside its configuration file.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CfgPathAttribute(string path) : Attribute
    {
        public string Path { get; } = path;
    }

    public interface ICfgFile
    {
        /// <summary>
        /// Null when the file or T's [CfgPath] object is missing; InvalidOperationException for
        /// content that cannot be read as T.
        /// </summary>
        T? Load<T>(string fileName) where T : class;
    }
}
