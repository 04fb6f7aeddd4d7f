/*
 * Marks an assembly with a type that the mod loader creates with no constructor arguments,
 * straight after loading that assembly as a mod's pre- or post-launch code.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace RoR2.Modding
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    public sealed class ModAssemblyControllerTypeAttribute : Attribute
    {
        public readonly Type modControllerType;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ModAssemblyControllerTypeAttribute(Type modControllerType)
        {
            this.modControllerType = modControllerType;
        }
    }
}
