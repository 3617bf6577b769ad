// Stand-in for the Rhino host: the plug-in base class and its settings, kept in memory.
namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1,
    }

    public abstract class PlugIn
    {
        public PersistentSettings Settings { get; } = new();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown()
        {
        }

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

        internal void Shutdown() => OnShutdown();
    }
}

namespace Rhino
{
    public sealed class PersistentSettings
    {
        /// <summary>
        /// Only bools are kept, and only in memory; Rhino's PersistentSettings holds other value
        /// types too and saves them between sessions.
        /// </summary>
        private readonly Dictionary<string, bool> _bools = new(StringComparer.Ordinal);

        public bool GetBool(string key, bool defaultValue) => _bools.GetValueOrDefault(key, defaultValue);

        public void SetBool(string key, bool value) => _bools[key] = value;
    }
}
