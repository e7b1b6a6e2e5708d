// Stand-in for the Unity engine: the UnityAction delegate and placeholders for namespaces the game only imports.
namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.UI
{
    /// <summary>Placeholder: the game imports UnityEngine.UI but uses none of its types.</summary>
    internal static class Placeholder { }
}

namespace UnityEngine.Audio
{
    /// <summary>Placeholder: the game imports UnityEngine.Audio but uses none of its types.</summary>
    internal static class Placeholder { }
}
