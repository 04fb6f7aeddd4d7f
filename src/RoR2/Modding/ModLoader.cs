/*
 * Finds installed mods under /Mods, reads from EnabledMods.json which are enabled and whitelisted,
 * resolves and checks their dependencies, and loads their assemblies, all within the constructor.
 * The steps depend on their order: resolution fills the resolvedMod links that ordering and error
 * propagation follow, and ordering puts each dependency before its dependents, so a failure is
 * passed down before a dependent's turn to load. Dispose releases each mod's scoped file system.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
        /// <summary>
        /// A later directory with the same identifier replaces the earlier entry, though both stay
        /// in allInstalledMods.
        /// </summary>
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

        [NotNull, PublicAPI] public IReadOnlyCollection<Mod> allInstalledModsReadOnly { [MethodImpl(MethodImplOptions.NoInlining)] get => _allInstalledModsReadOnly; }
        [NotNull, PublicAPI] public IReadOnlyCollection<Mod> allEnabledModsReadOnly { [MethodImpl(MethodImplOptions.NoInlining)] get => _allEnabledModsReadOnly; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModLoader(IFileSystem fileSystem)
        {
            // Set first, so instance already refers to this loader while controller types are
            // created later in this constructor.
            instance = this;
            this.fileSystem = fileSystem;
            modsByIdentifier = new Dictionary<string, Mod>();
            var installedMods = new List<Mod>();
            UPath modsPath = UPath.Root / modsFolderName;
            if (fileSystem.DirectoryExists(modsPath))
            {
                // Each subdirectory that holds ModMetadata.json becomes one installed mod; other
                // directories are skipped.
                foreach (var directory in fileSystem.GetDirectoryEntry(modsPath).EnumerateDirectories())
                {
                    var metadataPath = directory.Path / metadataFileName;
                    if (fileSystem.FileExists(metadataPath))
                    {
                        var mod = ReadMod(directory, JSONNode.Parse(fileSystem.ReadAllText(metadataPath)));
                        installedMods.Add(mod);
                        modsByIdentifier[mod.identifier] = mod;
                    }
                }
            }
            allInstalledMods = installedMods.ToArray();
            _allInstalledModsReadOnly = Array.AsReadOnly(allInstalledMods);

            var enabledModsFile = UPath.Root / enabledModsPath;
            // A missing file is parsed as an empty JSON object.
            var enabledMods = JSONNode.Parse(fileSystem.FileExists(enabledModsFile) ? fileSystem.ReadAllText(enabledModsFile) : "{}");
            // Entries naming no installed mod are dropped; the array order becomes the load order.
            allEnabledMods = enabledMods["enabledMods"].Children.Where(node => modsByIdentifier.ContainsKey(node.Value)).Select(node => modsByIdentifier[node.Value]).ToList();
            _allEnabledModsReadOnly = allEnabledMods.AsReadOnly();
            enabledModWhitelist = new HashSet<string>(enabledMods["whitelist"].Children.Select(node => node.Value));

            // Must run before ordering, because AddInDependencyOrder follows only resolved links.
            // Example: enabled [A, B], with A requiring B, gives [B, A].
            ResolveDependencies();
            var visited = new HashSet<Mod>();
            var dependencyOrder = new List<Mod>();
            foreach (var mod in allEnabledMods)
            {
                AddInDependencyOrder(mod, visited, dependencyOrder);
            }
            allEnabledModsByDependencyOrder = dependencyOrder.ToArray();

            // Runs after resolution, so a NotWhitelistedException reaches dependents through edges
            // that are already registered. A mod with no assembly paths needs no whitelist entry.
            foreach (var mod in allEnabledMods)
            {
                mod.isWhitelisted = enabledModWhitelist.Contains(mod.identifier);
                if (!mod.isWhitelisted && (mod.preLaunchAssemblyPath.HasValue || mod.postLaunchAssemblyPath.HasValue))
                    mod.SetLoadError(new NotWhitelistedException { mod = mod });
            }
            // All pre-launch assemblies load before any post-launch one. A pre-launch failure sets
            // loadError, which also skips that mod's post-launch assembly.
            LoadAssemblies(false);
            LoadAssemblies(true);
        }

        /// <summary>
        /// directory is assigned before the assembly paths because their setters join onto
        /// directory.Path. owned is false, so disposing the SubFileSystem leaves the shared file
        /// system open. A null or empty path string gives no path.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        Mod ReadMod([NotNull] DirectoryEntry directory, [NotNull] JSONNode metadata)
        {
            return new Mod
            {
                identifier = metadata["identifier"].Value,
                name = metadata["name"].Value,
                version = metadata["version"].Value,
                author = metadata["author"].Value,
                directory = directory,
                fileSystem = new SubFileSystem(fileSystem, directory.Path, false),
                dependencies = metadata["dependencies"].Children.Select(node => new Mod.Dependency { identifier = node["identifier"].Value, version = node["version"].Value }).ToArray(),
                preLaunchAssemblyPath = metadata["preLaunchAssemblyPath"].Value is { Length: > 0 } preLaunchPath ? preLaunchPath : (UPath?)null,
                postLaunchAssemblyPath = metadata["postLaunchAssemblyPath"].Value is { Length: > 0 } postLaunchPath ? postLaunchPath : (UPath?)null
            };
        }

        /// <summary>
        /// Works in two passes. The first pass matches each dependency and records failures,
        /// leaving resolvedMod null. No dependents are registered yet, so those errors reach
        /// dependents in the second pass, where RegisterDependent passes on an existing error as
        /// each edge is added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void ResolveDependencies()
        {
            foreach (var mod in allEnabledMods)
            {
                for (var i = 0; i < mod.dependencies.Length; i++)
                {
                    var dependency = mod.dependencies[i];
                    // An installed but disabled mod counts as missing. A given version must match
                    // exactly as a string, so requiring 1.2 with 1.2.0 installed fails; a null or
                    // empty requirement accepts any version.
                    if (!modsByIdentifier.TryGetValue(dependency.identifier, out var installedMod) || !allEnabledMods.Contains(installedMod))
                        mod.SetLoadError(new DependencyNotInstalledException { mod = mod, dependency = dependency });
                    else if (!string.IsNullOrEmpty(dependency.version) && dependency.version != installedMod.version)
                        mod.SetLoadError(new DependencyBadVersionException { mod = mod, dependency = dependency, installedVersion = installedMod.version });
                    else
                        mod.dependencies[i].resolvedMod = installedMod;
                }
            }
            // A cycle's edges are not registered, so that a load error is never passed round it.
            foreach (var mod in allEnabledMods)
            {
                foreach (var dependency in mod.dependencies.Where(d => d.resolvedMod != null))
                {
                    // For A requiring B and B requiring A, DependsOn(B, A) reaches A through B's
                    // link, so A fails. The later check DependsOn(A, B) is also true, so both
                    // fail. A mod that requires itself fails at once.
                    if (DependsOn(dependency.resolvedMod, mod, new HashSet<Mod>()))
                        mod.SetLoadError(new CyclicDependencyException { mod = mod, dependency = dependency });
                    else
                        dependency.resolvedMod.RegisterDependent(mod);
                }
            }
        }

        /// <summary>
        /// Depth-first search over resolved links. visited is marked before recursing, so a cycle
        /// that leaves out target ends instead of looping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static bool DependsOn([NotNull] Mod mod, [NotNull] Mod target, [NotNull] HashSet<Mod> visited)
        {
            return mod == target || (visited.Add(mod) && mod.dependencies.Any(d => d.resolvedMod != null && DependsOn(d.resolvedMod, target, visited)));
        }

        /// <summary>
        /// Post-order walk: a mod is appended only after all its resolved dependencies. Marking
        /// visited on entry keeps each mod once and stops on cyclic links, which stay resolved
        /// although they are not registered.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void AddInDependencyOrder([NotNull] Mod mod, [NotNull] HashSet<Mod> visited, [NotNull] List<Mod> order)
        {
            if (!visited.Add(mod))
                return;
            foreach (var dependency in mod.dependencies.Where(d => d.resolvedMod != null))
            {
                AddInDependencyOrder(dependency.resolvedMod, visited, order);
            }
            order.Add(mod);
        }

        /// <summary>
        /// Reads loadError per mod, in dependency order, so a dependency that fails earlier in the
        /// same pass stops its dependents from loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void LoadAssemblies(bool postLaunch)
        {
            foreach (var mod in allEnabledModsByDependencyOrder)
            {
                var path = postLaunch ? mod.postLaunchAssemblyPath : mod.preLaunchAssemblyPath;
                if (!mod.isWhitelisted || mod.loadError != null || !path.HasValue)
                    continue;
                try
                {
                    // The path is already absolute within the shared file system, because the Mod
                    // setters joined it onto the mod directory.
                    var assembly = Assembly.Load(fileSystem.ReadAllBytes(path.Value));
                    // Stored before the controller is created, so the assembly stays recorded even
                    // if that constructor throws.
                    if (postLaunch)
                        mod.postLaunchAssembly = assembly;
                    else
                        mod.preLaunchAssembly = assembly;
                    var controllerType = assembly.GetCustomAttribute<ModAssemblyControllerTypeAttribute>()?.modControllerType;
                    // The created instance is not kept here; its type needs a constructor that
                    // Activator can call with no arguments.
                    if (controllerType != null)
                        Activator.CreateInstance(controllerType);
                }
                catch (Exception exception)
                {
                    // Any failure in reading, loading or creating the controller becomes the mod's
                    // load error and cascades to its dependents.
                    mod.SetLoadError(exception);
                }
            }
        }

        /// <summary>
        /// Covers every installed mod, enabled or not; the file system passed to the constructor
        /// stays open.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Dispose()
        {
            instance = null;
            foreach (var mod in allInstalledMods)
            {
                mod.fileSystem.Dispose();
            }
        }
    }
}
