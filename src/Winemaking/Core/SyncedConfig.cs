using System;
using BepInEx.Configuration;
using Jotunn.Managers;

namespace Winemaking.Core
{
    /// <summary>One event for every change of the plug-in's config: a value set here, the file
    /// reloaded, or the server's values synchronized by Jotunn (raised once they are in place).</summary>
    internal static class SyncedConfig
    {
        public static event Action Changed;

        private static bool _hooked;

        /// <summary>Called before any feature binds its entries.</summary>
        public static void Hook(ConfigFile config)
        {
            config.SettingChanged += (_, _) => Raise();
            config.ConfigReloaded += (_, _) => Raise();
            // The synchronization event is static, so it is joined once however many files hook.
            if (_hooked) return;
            _hooked = true;
            SynchronizationManager.OnConfigurationSynchronized += (_, _) => Raise();
        }

        private static void Raise() => Changed?.Invoke();
    }
}
