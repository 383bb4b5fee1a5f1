namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// Singleton pattern : uses nested class and private constructor to enforce single instance
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class Singleton<T> where T : class
    {
        /// <summary>
        /// Explicit static constructor is required so that beforefieldinit is not put on the nested class
        /// which would cause the nested method to be instantiated when the outer class is used 
        /// </summary>
        static Singleton() { }

        /// <summary>
        /// Nested class defines the inheriting class object and initializes it by reflection
        /// </summary>

        private sealed class SingletonFactory
        {
            internal static readonly T instance;
            static SingletonFactory()
            {
                // Calls T's non-public parameterless constructor by reflection, so T must declare
                // one or the type initializer throws. This runs once, on the first access to
                // Instance.
                instance = (T)typeof(T).InvokeMember(typeof(T).Name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.CreateInstance,
                                       null, null, null);
            }
        }

        /// <summary>
        /// The runtime's type-initialization lock makes the creation lazy and thread-safe, with no
        /// explicit locking.
        /// </summary>
        public static T Instance
        {
            get
            {
                return SingletonFactory.instance ;
            }
        }

        /// <summary>
        /// Protected constructor prevents external instanstiation
        /// </summary>
        protected Singleton()
        {
        }
    }
}
