// Stand-in for MelonLoader, not the real loader: only the members that the mod, the example and
// the tests call. Whoever plays the loader creates the mod and calls its hooks.
using System;

namespace MelonLoader;

public abstract class MelonMod
{
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
    }

    public virtual void OnUpdate()
    {
    }
}

public static class MelonLogger
{
    public static void Msg(string txt) => Console.WriteLine(txt);

    public static void Warning(string txt) => Console.WriteLine("[WARNING] " + txt);
}

// The loader finds a mod's class through this attribute on its assembly.
[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version, string author)
    {
        SystemType = type;
    }

    public Type SystemType { get; }
}
