// Stands in for the game library's global instance holder (Comfort.Common.Singleton<T>): the game registers one instance
// of a type with Create and drops it with Release; Instance and Instantiated read it.
namespace Comfort.Common
{
    public static class Singleton<T> where T : class
    {
        private static T _instance;

        public static T Instance => _instance;

        public static bool Instantiated => _instance != null;

        public static void Create(T instance)
        {
            _instance = instance;
        }

        public static void Release(T instance)
        {
            if (ReferenceEquals(_instance, instance))
                _instance = null;
        }
    }
}
