using System;
using System.IO;
using BepInEx.Configuration;

namespace ImmersiveTrader
{
    /// <summary>
    /// Keeps a copy of the config file under the game's save data. Before binding, a missing config
    /// file is restored from that copy; after binding, and whenever a setting changes, the copy is
    /// refreshed.
    /// </summary>
    internal static class ConfigPersistence
    {
        /// <summary>
        /// Null until the path is first found; once set, the same path is returned for the rest of
        /// the session.
        /// </summary>
        private static string _mirror;

        // Worked out once; never throws.
        private static string Mirror()
        {
            if (_mirror != null) return _mirror;
            string dir = null;
            // Any failure here is swallowed so the fallback below can still run.
            try { dir = Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy); }
            catch (Exception) { }
            if (string.IsNullOrEmpty(dir))
            {
                // Falls back to the game's persistent data folder.
                try { dir = Utils.persistantDataPath; }
                catch (Exception e) { Plugin.Log.LogWarning($"Config mirror path unavailable ({e.Message}); settings are only as safe as BepInEx/config on this server."); return null; }
            }
            // Both sources can come back empty, not only throw; the mirror is then off and callers
            // get null.
            if (string.IsNullOrEmpty(dir))
            {
                Plugin.Log.LogWarning("Config mirror path unavailable (the game's data folder is not known); settings are only as safe as BepInEx/config on this server.");
                return null;
            }
            return _mirror = Path.Combine(dir, "ObriNia-state", "ImmersiveTrader", "ImmersiveTrader-config.cfg");
        }

        // Before binding: restore a missing config file from the mirror, then run the migration.
        internal static void BeforeBind(ConfigFile config)
        {
            try
            {
                // An existing config file always wins; the mirror is only read when the file is
                // gone.
                if (!File.Exists(config.ConfigFilePath))
                {
                    string shadow = Mirror();
                    if (shadow != null && File.Exists(shadow))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(config.ConfigFilePath));
                        // Overwrite is set so a partial file created in between does not stop the
                        // copy.
                        File.Copy(shadow, config.ConfigFilePath, true);
                        // The ConfigFile already holds whatever it read earlier, so it must reload
                        // from the restored file.
                        config.Reload();
                        Plugin.Log.LogWarning($"Config file was missing (host wipe?); restored from {shadow} and reloaded.");
                    }
                }
                // Migration runs on every start, whether or not a restore happened, and after it
                // so restored files are migrated too.
                ConfigMigration.Run(config);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Config restore/migration failed: {e.Message}"); }
        }

        internal static void AfterBind(ConfigFile config)
        {
            try
            {
                // Save explicitly, mirror, and mirror again on every setting change.
                config.Save();
                SaveMirror(config);
                // Each change copies the whole file; a failed copy is logged and the next change
                // tries again.
                config.SettingChanged += (_, _) => SaveMirror(config);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Config mirror setup failed: {e.Message}"); }
        }

        // Copies this mod's config file only.
        private static void SaveMirror(ConfigFile config)
        {
            try
            {
                string shadow = Mirror();
                // With no mirror path nothing is copied and nothing is logged, since Mirror
                // already warned.
                if (shadow == null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(shadow));
                File.Copy(config.ConfigFilePath, shadow, true);
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Config file not mirrored ({e.Message})."); }
        }
    }
}
