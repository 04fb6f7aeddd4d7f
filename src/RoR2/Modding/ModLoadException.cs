/*
 * Exceptions recorded as a mod's load error, each building its Message from public fields that are
 * set after construction.
 */
using JetBrains.Annotations;
using System;
using System.Runtime.CompilerServices;

namespace RoR2.Modding
{
    public class ModLoadException : Exception
    {
        public Mod mod;

        /// <summary>
        /// Only this constructor takes the mod. The subclasses pass null, and the loader fills mod
        /// (and, for dependency errors, dependency) through object initializers, so Message must
        /// not be read before these are set.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModLoadException(Mod mod)
        {
            this.mod = mod;
        }
    }
    public class DependencyNotInstalledException : DependencyException
    {
        public override string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => $"Failed to load mod '{mod.identifier}' because it requires mod '{dependency.identifier}', which isn't installed or enabled";
        }
    }
    public class DependencyBadVersionException : DependencyException
    {
        /// <summary>
        /// Set from the installed mod's version string when the exact match fails.
        /// </summary>
        public string installedVersion;

        public override string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => $"Failed to load mod '{mod.identifier}' because it requires mod '{dependency.identifier}', version '{dependency.version}', but version '{installedVersion}' is installed";
        }
    }
    public class DependencyWontLoadException : DependencyException
    {
        public Exception reason;

        public override string Message
        {
            // reason is formatted with its ToString, so the text includes the nested exception's
            // type, message and stack trace. A chain of failed dependencies nests one message
            // inside the next.
            [MethodImpl(MethodImplOptions.NoInlining)] get => $"Failed to load mod '{mod.identifier}' because it requires mod '{dependency.identifier}', but that mod failed to load because {reason}";
        }
    }
    public class CyclicDependencyException : DependencyException
    {
        public override string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => $"Failed to load mod '{mod.identifier}' because it requires mod '{dependency.identifier}', but that mod depends on this one";
        }
    }
    public class NotWhitelistedException : ModLoadException
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public NotWhitelistedException() : base(null) { }

        public override string Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)] get => $"Failed to load mod '{mod.identifier}' because it hasn't been whitelisted";
        }
    }
}
