using UnityEngine;

namespace Solvira
{
    /// <summary>
    /// Base of the scene's managers: Awake records the instance that Instance returns.
    /// </summary>
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = this as T;
        }
    }
}
