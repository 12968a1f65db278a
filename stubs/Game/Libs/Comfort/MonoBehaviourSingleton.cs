// Stands in for the game's scene-object instance holder (global MonoBehaviourSingleton<T>; the plug-in names it where
// Comfort.Common is not imported, so it lives in the global namespace): the component registers itself as the instance
// when it wakes and drops it when destroyed.
using UnityEngine;

public class MonoBehaviourSingleton<T> : MonoBehaviour where T : MonoBehaviourSingleton<T>
{
    private static T _instance;

    public static T Instance => _instance;

    public static bool Instantiated => _instance != null;

    protected virtual void Awake()
    {
        _instance = (T)this;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(_instance, this))
            _instance = null;
    }
}

namespace Comfort.Common
{
    /// <summary>
    /// Transitional: stand-in code that still derives from Comfort.Common.MonoBehaviourSingleton gets the global holder.
    /// </summary>
    public class MonoBehaviourSingleton<T> : global::MonoBehaviourSingleton<T> where T : global::MonoBehaviourSingleton<T>
    {
    }
}
