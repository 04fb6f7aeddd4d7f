/*
 * Base for load errors about one specific dependency, which subclasses keep in dependency
 * alongside mod.
 */
using System.Runtime.CompilerServices;

namespace RoR2.Modding
{
    public abstract class DependencyException : ModLoadException
    {
        public Mod.Dependency dependency;

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected DependencyException() : base(null) { }
    }
}
