// The game's part: load the mods of the game folder given, and show each one.
using System;
using System.IO;
using System.Linq;
using RoR2.Modding;
using Zio.FileSystems;

[assembly: ModAssemblyControllerType(typeof(HelloController))]

// args[0] is required, so running with no argument throws IndexOutOfRangeException.
var physicalFileSystem = new PhysicalFileSystem();
// GetFullPath resolves a relative argument against the current directory, and
// ConvertPathFromInternal turns that OS path into a Zio path, so the loader sees the game folder
// as its root "/".
using var fileSystem = new SubFileSystem(physicalFileSystem, physicalFileSystem.ConvertPathFromInternal(Path.GetFullPath(args[0])));
using var loader = new ModLoader(fileSystem);
// Lists installed mods, including those not enabled.
foreach (var mod in loader.allInstalledModsReadOnly)
{
    Console.WriteLine($"{mod.identifier} {mod.version} \"{mod.name}\" by {mod.author}");
    Console.WriteLine($"  enabled: {loader.allEnabledModsReadOnly.Contains(mod)}, whitelisted: {mod.isWhitelisted}");
    // A mod without an assembly of either kind shows "none" in its place.
    Console.WriteLine($"  assemblies: {mod.preLaunchAssembly?.GetName().Name ?? "none"} (pre-launch), {mod.postLaunchAssembly?.GetName().Name ?? "none"} (post-launch)");
    Console.WriteLine($"  load error: {mod.loadError?.Message ?? "none"}");
}

/// <summary>
/// The assembly attribute above names this type as the controller of this assembly's code.
/// </summary>
public class HelloController
{
    public HelloController()
    {
        Console.WriteLine("Hello from the controller of a mod's assembly");
    }
}
