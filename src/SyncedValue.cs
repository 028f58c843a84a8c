using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace Ixtalix
{
    /// <summary>
    /// A setting that the server decides: while this client is connected to a server that sent its
    /// value, Value is the server's, else the local setting's.
    /// </summary>
    public class SyncedValue<T>
    {
        private readonly ConfigEntry<T> entry;

        public SyncedValue(ConfigEntry<T> entry)
        {
            this.entry = entry;
            SettingSync.Entries[(entry.Definition.Section, entry.Definition.Key)] = entry;
        }

        public T Value => SettingSync.TryGetServerValue(entry, out string text) ? (T)TomlTypeConverter.ConvertToValue(text, typeof(T)) : entry.Value;
    }

    /// <summary>
    /// When a peer connects, the server sends it every synced setting's section, key and value as
    /// text. The client keeps the values of the settings it knows until its ZNet goes away.
    /// </summary>
    internal static class SettingSync
    {
        private const string RpcName = "Ixtalix_SyncedValues";
        internal static readonly Dictionary<(string section, string key), ConfigEntryBase> Entries = new Dictionary<(string, string), ConfigEntryBase>();
        private static readonly Dictionary<(string section, string key), string> ServerValues = new Dictionary<(string, string), string>();

        /// <summary>
        /// A server, or a game with no server, always uses its own settings.
        /// </summary>
        internal static bool TryGetServerValue(ConfigEntryBase entry, out string text)
        {
            text = null;
            return ZNet.instance != null && !ZNet.instance.IsServer() && ServerValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out text);
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class ZNet_OnNewConnection_Patch
        {
            static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                if (!__instance.IsServer())
                {
                    peer.m_rpc.Register<ZPackage>(RpcName, Receive);
                    return;
                }
                ZPackage package = new ZPackage();
                package.Write(Entries.Count);
                foreach (KeyValuePair<(string section, string key), ConfigEntryBase> kvp in Entries)
                {
                    package.Write(kvp.Key.section);
                    package.Write(kvp.Key.key);
                    package.Write(TomlTypeConverter.ConvertToString(kvp.Value.BoxedValue, kvp.Value.BoxedValue.GetType()));
                }
                peer.m_rpc.Invoke(RpcName, package);
            }

            private static void Receive(ZRpc rpc, ZPackage package)
            {
                int count = package.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    (string, string) id = (package.ReadString(), package.ReadString());
                    string value = package.ReadString();
                    // A setting this client doesn't know is ignored.
                    if (Entries.ContainsKey(id))
                    {
                        ServerValues[id] = value;
                    }
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        private static class ZNet_OnDestroy_Patch
        {
            static void Postfix()
            {
                ServerValues.Clear();
            }
        }
    }
}
