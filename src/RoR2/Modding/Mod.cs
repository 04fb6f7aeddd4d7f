/*
 * Holds one installed mod: the fields read from its metadata, its scoped file system, the absolute
 * paths and loaded assemblies for its pre- and post-launch code, whether it is whitelisted, and
 * why it failed to load. Dependencies point forward to resolved mods, and dependents point back.
 * SetLoadError walks the back links, so a failure marks each mod that depends on this one through
 * a registered edge, directly or through other mods.
 */
using JetBrains.Annotations;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Zio;
using Zio.FileSystems;

namespace RoR2.Modding
{
    public class Mod
    {
        /// <summary>
        /// A value type, so code that writes resolvedMod has to index the dependencies array;
        /// writing to a copy from foreach or a local changes only that copy. resolvedMod stays null
        /// until the loader matches an enabled mod whose version passes the check.
        /// </summary>
        public struct Dependency
        {
            [CanBeNull] string _identifier;
            [CanBeNull] string _version;
            [CanBeNull] Mod _resolvedMod;

            public string identifier
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => _identifier;
                [MethodImpl(MethodImplOptions.NoInlining)]
                internal set => _identifier = value;
            }
            public string version
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => _version;
                [MethodImpl(MethodImplOptions.NoInlining)]
                internal set => _version = value;
            }
            public Mod resolvedMod
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => _resolvedMod;
                [MethodImpl(MethodImplOptions.NoInlining)]
                internal set => _resolvedMod = value;
            }
        }
        [CanBeNull] string _identifier;
        [CanBeNull] string _name;
        [CanBeNull] string _version;
        [CanBeNull] string _author;
        [CanBeNull] DirectoryEntry _directory;
        [CanBeNull] Dependency[] _dependencies;
        [CanBeNull] IFileSystem _fileSystem;
        [CanBeNull] UPath? _preLaunchAssemblyPath;
        [CanBeNull] UPath? _postLaunchAssemblyPath;
        [CanBeNull] Assembly _preLaunchAssembly;
        [CanBeNull] Assembly _postLaunchAssembly;
        bool _isWhitelisted;
        Exception _loadError;
        /// <summary>
        /// Reverse edges filled by RegisterDependent; null until the first dependent registers.
        /// </summary>
        [CanBeNull] Mod[] _dependents;
        [CanBeNull] object _gameData;

        public string identifier
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _identifier;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _identifier = value;
        }
        public string name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _name;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _name = value;
        }
        public string version
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _version;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _version = value;
        }
        public string author
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _author;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _author = value;
        }
        public DirectoryEntry directory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _directory;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _directory = value;
        }
        public Dependency[] dependencies
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _dependencies;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _dependencies = value;
        }
        public IFileSystem fileSystem
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _fileSystem;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _fileSystem = value;
        }
        public UPath? preLaunchAssemblyPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _preLaunchAssemblyPath;
            // Stores the value joined onto the mod directory, so directory must be set first. For
            // example, directory /Mods/Foo and value bin/Foo.dll give /Mods/Foo/bin/Foo.dll. A
            // null value clears the path.
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _preLaunchAssemblyPath = value.HasValue ? directory.Path / value.Value : (UPath?)null;
        }
        public UPath? postLaunchAssemblyPath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _postLaunchAssemblyPath;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _postLaunchAssemblyPath = value.HasValue ? directory.Path / value.Value : (UPath?)null;
        }
        public Assembly preLaunchAssembly
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _preLaunchAssembly;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _preLaunchAssembly = value;
        }
        public Assembly postLaunchAssembly
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _postLaunchAssembly;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _postLaunchAssembly = value;
        }
        public bool isWhitelisted
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => _isWhitelisted;
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal set => _isWhitelisted = value;
        }
        public Exception loadError
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => _loadError;
            // Only SetLoadError writes this, so recording an error also reaches the current
            // dependents.
            [MethodImpl(MethodImplOptions.NoInlining)] private set => _loadError = value;
        }
        public IReadOnlyCollection<Mod> dependents
        {
            // Exposes the backing array itself, which is null rather than empty while no dependent
            // has registered.
            [MethodImpl(MethodImplOptions.NoInlining)] get => _dependents;
        }

        /// <summary>
        /// Replaces any earlier error, then gives each current dependent a
        /// DependencyWontLoadException that wraps it. Because this goes through the dependent's own
        /// SetLoadError, the failure cascades down the whole chain of dependents. A second call on
        /// the same mod cascades again and replaces the dependents' errors as well.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetLoadError([NotNull] Exception exception)
        {
            loadError = exception;
            if (_dependents != null)
            {
                foreach (var dependent in _dependents)
                {
                    PropagateLoadError(dependent);
                }
            }
        }
        /// <summary>
        /// Adds a back link. If this mod has already failed, the new dependent fails at once, so
        /// errors recorded before edges are registered are not lost. Example: B fails its version
        /// check, then A registers on B and receives a DependencyWontLoadException carrying B's
        /// error.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RegisterDependent([NotNull] Mod dependent)
        {
            _dependents = (_dependents == null) ? new Mod[1] { dependent } : _dependents.ExpandAndAdd(dependent);
            if (_loadError != null)
                PropagateLoadError(dependent);
        }
        /// <summary>
        /// Looks up the dependent's first dependency entry that resolved to this mod, so the
        /// exception names the right requirement. It wraps this mod's current error as the reason.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void PropagateLoadError([NotNull] Mod dependent)
        {
            dependent.SetLoadError(new DependencyWontLoadException
            {
                mod = dependent,
                dependency = dependent._dependencies.First(d => d.resolvedMod == this),
                reason = _loadError
            });
        }

        [CanBeNull, PublicAPI] internal object gameData
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            set => _gameData = value;
        }
    }
}
