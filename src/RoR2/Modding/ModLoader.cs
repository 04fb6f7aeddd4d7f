using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Security;
using Zio;
using Zio.FileSystems;
using SimpleJSON;
using System.Runtime.CompilerServices;

namespace RoR2.Modding
{
    public class ModLoader : IDisposable
    {
        public static ModLoader instance { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        readonly static string modsFolderName = "Mods";
        readonly static string metadataFileName = "ModMetadata.json";
        readonly static UPath enabledModsPath = "EnabledMods.json";

        [NotNull] readonly IFileSystem fileSystem;
        /// <summary>
        /// All of the installed mods.
        /// </summary>
        [NotNull] readonly Mod[] allInstalledMods;
        /// <summary>
        /// All of the enabled mods, in load order.
        /// </summary>
        [NotNull] readonly List<Mod> allEnabledMods;
        /// <summary>
        /// All of the enabled mods, in dependency order (a dependency will always appear before the mod that depends on it).
        /// </summary>
        [NotNull] readonly Mod[] allEnabledModsByDependencyOrder;
        [NotNull] readonly Dictionary<string, Mod> modsByIdentifier;
        [NotNull] readonly IReadOnlyCollection<Mod> _allInstalledModsReadOnly;
        [NotNull] readonly IReadOnlyCollection<Mod> _allEnabledModsReadOnly;
        /// <summary>
        /// The whitelist for specific enabled mods, determining whether their plugin assemblies should be loaded.
        /// If a mod is whitelisted, it has permission to execute code.
        /// </summary>
        [NotNull] readonly HashSet<string> enabledModWhitelist;

        [NotNull] readonly Queue<object> messages;

        Type gameDataType;

        [NotNull, PublicAPI] public IReadOnlyCollection<Mod> allInstalledModsReadOnly { [MethodImpl(MethodImplOptions.NoInlining)] get => _allInstalledModsReadOnly!; }
        [NotNull, PublicAPI] public IReadOnlyCollection<Mod> allEnabledModsReadOnly { [MethodImpl(MethodImplOptions.NoInlining)] get => _allEnabledModsReadOnly!; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModLoader(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
        }
    }
}
