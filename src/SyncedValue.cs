using BepInEx.Configuration;

namespace Ixtalix
{
    /// <summary>
    /// A setting that the server decides.
    /// </summary>
    public class SyncedValue<T>
    {
        private readonly ConfigEntry<T> entry;

        public SyncedValue(ConfigEntry<T> entry)
        {
            this.entry = entry;
        }

        public T Value => entry.Value;
    }
}
