// Stand-in for MelonLoader: the mod base class with its console logger, and the attributes that register a mod.
using System;

namespace MelonLoader;

public abstract class MelonMod
{
    public MelonLogger LoggerInstance { get; } = new();
    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnDeinitializeMelon() { }
}

public sealed class MelonLogger
{
    public void Msg(string text) => Console.WriteLine("[Msg] " + text);
    public void Warning(string text) => Console.WriteLine("[Warning] " + text);
    public void Error(string text) => Console.WriteLine("[Error] " + text);
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    public Type SystemType { get; }
    /// <summary>
    /// The name and version are dropped here, whereas MelonLoader's attribute keeps them as Name
    /// and Version.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version) => SystemType = type;
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer, string name) { }
}
