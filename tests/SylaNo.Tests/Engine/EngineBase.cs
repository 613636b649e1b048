using System.Reflection;
using Xunit;

namespace SylaNo.Tests.Engine;

/// <summary>
/// Общая база тестов движка: BASE (%LOCALAPPDATA%\BRITEREX) уводится во временную папку через XDG_DATA_HOME
/// до первого обращения к Program; тесты движка идут по одному (коллекция "engine").
/// </summary>
[CollectionDefinition("engine", DisableParallelization = true)]
public sealed class EngineCollection { }

public static class EngineBase
{
    public static readonly string DataHome;
    static EngineBase()
    {
        DataHome = Path.Combine(Path.GetTempPath(), "sylano-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    static Type P => typeof(global::Program);

    /// <summary>Вызывает статический метод Program по имени (private тоже).</summary>
    public static object? Call(string name, params object?[] args) =>
        P.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, args);

    public static object? Get(string name)
    {
        var f = P.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
        if (f != null) return f.GetValue(null);
        return P.GetProperty(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(null);
    }

    public static void Set(string name, object? value) =>
        P.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(null, value);
}
