/*
 * These tests build an in-memory game folder for each case with Game, construct a ModLoader over
 * it and look up mods by identifier with Find. Every mod.dll is a byte copy of this test assembly,
 * whose attribute names TestController as controller type, so loading a mod's code runs
 * TestController's constructor, which records the loaded assembly in a list handed over through
 * AppContext data. Several tests read the static ModLoader.instance, so their results depend on
 * which loader was constructed last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2.Modding;
using Xunit;
using Zio;
using Zio.FileSystems;

// A copy of this assembly is the code of the mods in these tests.
[assembly: ModAssemblyControllerType(typeof(TestController))]

/// <summary>
/// Records its assembly only while a test has stored a list under this key; otherwise the as-cast
/// yields null and ?. skips the Add.
/// </summary>
public class TestController
{
    public TestController()
    {
        (AppContext.GetData(nameof(TestController)) as List<Assembly>)?.Add(GetType().Assembly);
    }
}

public class ModLoaderTests
{
    /// <summary>A game folder with EnabledMods.json (if given) and each mod's folder, holding its metadata and a copy of this assembly as mod.dll.</summary>
    static MemoryFileSystem Game(string enabledMods, params (string identifier, string metadata)[] mods)
    {
        var fileSystem = new MemoryFileSystem();
        // With null no EnabledMods.json is written, and the tests expect then that no mod is
        // enabled.
        if (enabledMods != null)
            fileSystem.WriteAllText("/EnabledMods.json", enabledMods.Replace('\'', '"'));
        foreach (var (identifier, metadata) in mods)
        {
            fileSystem.CreateDirectory("/Mods/" + identifier);
            // The identifier always equals the folder name; ("a", "'version': '1'") writes
            // {"identifier": "a", "version": "1"}.
            fileSystem.WriteAllText($"/Mods/{identifier}/ModMetadata.json", $"{{'identifier': '{identifier}', {metadata}}}".Replace('\'', '"'));
            fileSystem.WriteAllBytes($"/Mods/{identifier}/mod.dll", File.ReadAllBytes(typeof(TestController).Assembly.Location));
        }
        return fileSystem;
    }

    /// <summary>
    /// Single throws when no installed mod, or more than one, has the identifier.
    /// </summary>
    static Mod Find(ModLoader loader, string identifier) => loader.allInstalledModsReadOnly.Single(mod => mod.identifier == identifier);

    [Fact]
    public void ReadsEachInstalledModsMetadata()
    {
        var fileSystem = Game(null, ("a", "'name': 'A', 'version': '1.0', 'author': 'me', 'dependencies': [{'identifier': 'b', 'version': '2.0'}], 'preLaunchAssemblyPath': 'x/a.dll'"), ("b", "'version': '2.0', 'postLaunchAssemblyPath': ''"));
        // A folder without ModMetadata.json is not counted, so only two mods are expected.
        fileSystem.CreateDirectory("/Mods/empty");
        var a = Find(new ModLoader(fileSystem), "a");

        // instance is the loader constructed on the line above.
        Assert.Equal(2, ModLoader.instance.allInstalledModsReadOnly.Count);
        Assert.Equal(("A", "1.0", "me", "/Mods/a"), (a.name, a.version, a.author, a.directory.FullName));
        // The mod's own fileSystem is rooted at its folder, so "/ModMetadata.json" is a's
        // metadata.
        Assert.Contains("'a'", a.fileSystem.ReadAllText("/ModMetadata.json").Replace('"', '\''));
        Assert.Equal(("b", "2.0"), (a.dependencies.Single().identifier, a.dependencies.Single().version));
        // Assembly paths are relative to the mod's folder: 'x/a.dll' becomes /Mods/a/x/a.dll,
        // while a missing or empty path gives null.
        Assert.Equal(new UPath("/Mods/a/x/a.dll"), a.preLaunchAssemblyPath);
        Assert.Null(a.postLaunchAssemblyPath);
        Assert.Null(Find(ModLoader.instance, "b").postLaunchAssemblyPath);
        Assert.Empty(new ModLoader(new MemoryFileSystem()).allInstalledModsReadOnly);
    }

    [Fact]
    public void EnablesInstalledModsInLoadOrderAndMarksTheWhitelisted()
    {
        // 'missing' is not installed and is dropped, and c is installed but not listed, so the
        // expected order follows the list: b, then a.
        var loader = new ModLoader(Game("{'enabledMods': ['b', 'missing', 'a'], 'whitelist': ['a']}", ("a", "'version': '1'"), ("b", "'version': '1'"), ("c", "'version': '1'")));

        Assert.Equal(new[] { "b", "a" }, loader.allEnabledModsReadOnly.Select(mod => mod.identifier));
        Assert.Equal((true, false), (Find(loader, "a").isWhitelisted, Find(loader, "b").isWhitelisted));
        Assert.Empty(new ModLoader(Game(null, ("a", "'version': '1'"))).allEnabledModsReadOnly);
    }

    [Fact]
    public void ResolvesDependenciesAndRegistersDependents()
    {
        // c names a with no version and still resolves; a's dependents are expected in list order.
        var loader = new ModLoader(Game("{'enabledMods': ['b', 'c', 'a']}", ("a", "'version': '1.0'"), ("b", "'dependencies': [{'identifier': 'a', 'version': '1.0'}]"), ("c", "'dependencies': [{'identifier': 'a'}]")));
        var a = Find(loader, "a");

        Assert.All(loader.allEnabledModsReadOnly, mod => Assert.Null(mod.loadError));
        Assert.Same(a, Find(loader, "b").dependencies.Single().resolvedMod);
        Assert.Equal(new[] { "b", "c" }, a.dependents.Select(mod => mod.identifier));
    }

    [Fact]
    public void ShowsEachDependencyErrorAsTheGameDoes()
    {
        // d needs e, which is installed but not enabled, and gets the same exception type as b,
        // whose dependency x is not installed.
        var loader = new ModLoader(Game("{'enabledMods': ['a', 'b', 'c', 'd']}", ("a", "'version': '1.0'"), ("b", "'dependencies': [{'identifier': 'x'}]"), ("c", "'dependencies': [{'identifier': 'a', 'version': '2.0'}]"), ("d", "'dependencies': [{'identifier': 'e'}]"), ("e", "'version': '1.0'")));

        Assert.Null(Find(loader, "a").loadError);
        Assert.Equal("Failed to load mod 'b' because it requires mod 'x', which isn't installed or enabled", Find(loader, "b").loadError.Message);
        Assert.IsType<DependencyNotInstalledException>(Find(loader, "d").loadError);
        var badVersion = Assert.IsType<DependencyBadVersionException>(Find(loader, "c").loadError);
        Assert.Equal("Failed to load mod 'c' because it requires mod 'a', version '2.0', but version '1.0' is installed", badVersion.Message);
        Assert.Equal("1.0", badVersion.installedVersion);
    }

    [Fact]
    public void PassesAFailureDownAChainOfDependents()
    {
        // The chain is a needs missing x, b needs a, c needs b; c is listed first yet still gets
        // b's failure.
        var loader = new ModLoader(Game("{'enabledMods': ['c', 'a', 'b']}", ("a", "'dependencies': [{'identifier': 'x'}]"), ("b", "'dependencies': [{'identifier': 'a'}]"), ("c", "'dependencies': [{'identifier': 'b'}]")));

        // Each wrapping exception's reason is the failure of the mod it depends on, down to a's
        // own error.
        var c = Assert.IsType<DependencyWontLoadException>(Find(loader, "c").loadError);
        var b = Assert.IsType<DependencyWontLoadException>(c.reason);
        Assert.Same(Find(loader, "a").loadError, b.reason);
        Assert.Equal((Find(loader, "c"), "b"), (c.mod, c.dependency.identifier));
        Assert.StartsWith("Failed to load mod 'c' because it requires mod 'b', but that mod failed to load because ", c.Message);
    }

    [Fact]
    public void FailsEachModOnACycleAndItsDependents()
    {
        // a and b need each other, so both get CyclicDependencyException, while c only needs a and
        // gets DependencyWontLoadException instead.
        var loader = new ModLoader(Game("{'enabledMods': ['a', 'b', 'c']}", ("a", "'dependencies': [{'identifier': 'b'}]"), ("b", "'dependencies': [{'identifier': 'a'}]"), ("c", "'dependencies': [{'identifier': 'a'}]")));

        Assert.Equal("Failed to load mod 'a' because it requires mod 'b', but that mod depends on this one", Find(loader, "a").loadError.Message);
        Assert.IsType<CyclicDependencyException>(Find(loader, "b").loadError);
        Assert.IsType<DependencyWontLoadException>(Find(loader, "c").loadError);
    }

    [Fact]
    public void RunsEachModsCodeThroughItsControllerAfterItsDependencies()
    {
        var created = new List<Assembly>();
        // The list is stored only around construction so that loaders in other tests record
        // nothing.
        AppContext.SetData(nameof(TestController), created);
        var loader = new ModLoader(Game("{'enabledMods': ['b', 'c', 'a'], 'whitelist': ['a', 'b', 'c']}", ("a", "'preLaunchAssemblyPath': 'mod.dll', 'postLaunchAssemblyPath': 'mod.dll'"), ("b", "'dependencies': [{'identifier': 'c'}], 'preLaunchAssemblyPath': 'mod.dll'"), ("c", "'dependencies': [{'identifier': 'a'}], 'preLaunchAssemblyPath': 'mod.dll'")));
        AppContext.SetData(nameof(TestController), null);

        // Expected order: pre-launch assemblies of a, c, b, with each dependency before its
        // dependent even though the list says b, c, a, then a's post-launch assembly after them.
        Assert.Equal(new[] { Find(loader, "a").preLaunchAssembly, Find(loader, "c").preLaunchAssembly, Find(loader, "b").preLaunchAssembly, Find(loader, "a").postLaunchAssembly }, created);
        // Keeps a null expected assembly from matching an entry by accident.
        Assert.All(created, Assert.NotNull);
    }

    [Fact]
    public void RunsNoCodeOfAModThatIsNotWhitelistedNorOfItsDependents()
    {
        // a is not whitelisted and fails, and b is whitelisted but needs a, so neither mod's code
        // runs.
        var loader = new ModLoader(Game("{'enabledMods': ['a', 'b'], 'whitelist': ['b']}", ("a", "'preLaunchAssemblyPath': 'mod.dll'"), ("b", "'dependencies': [{'identifier': 'a'}], 'preLaunchAssemblyPath': 'mod.dll'")));

        Assert.Equal("Failed to load mod 'a' because it hasn't been whitelisted", Find(loader, "a").loadError.Message);
        Assert.IsType<DependencyWontLoadException>(Find(loader, "b").loadError);
        Assert.All(loader.allInstalledModsReadOnly, mod => Assert.Null(mod.preLaunchAssembly));
    }

    [Fact]
    public void MakesABadAssemblyFileTheModsLoadError()
    {
        var fileSystem = Game("{'enabledMods': ['a', 'b'], 'whitelist': ['a', 'b']}", ("a", "'postLaunchAssemblyPath': 'mod.dll'"), ("b", "'dependencies': [{'identifier': 'a'}], 'postLaunchAssemblyPath': 'mod.dll'"));
        // Text in place of a's assembly makes loading throw BadImageFormatException, which is
        // expected as a's loadError and fails b, which needs a.
        fileSystem.WriteAllText("/Mods/a/mod.dll", "not an assembly");
        var loader = new ModLoader(fileSystem);

        Assert.IsType<BadImageFormatException>(Find(loader, "a").loadError);
        Assert.IsType<DependencyWontLoadException>(Find(loader, "b").loadError);
        Assert.Null(Find(loader, "b").postLaunchAssembly);
    }

    [Fact]
    public void IsTheInstanceUntilDisposedAndThenReleasesTheModsFileSystems()
    {
        var loader = new ModLoader(Game(null, ("a", "'version': '1'")));
        Assert.Same(loader, ModLoader.instance);

        // Afterwards instance is expected to be null and each mod's file system to throw
        // ObjectDisposedException.
        loader.Dispose();
        Assert.Null(ModLoader.instance);
        Assert.Throws<ObjectDisposedException>(() => loader.allInstalledModsReadOnly.Single().fileSystem.FileExists("/ModMetadata.json"));
    }
}
