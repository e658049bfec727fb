/*
 * Plain stand-in for the Unity engine: game objects that hold components, nothing rendered.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject;
    }

    public sealed class GameObject
    {
        public string name;
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Unlike Unity, which runs the new component's Awake here, this stub calls no message
        /// methods.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            TryGetComponent(out T component);
            return component;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = _components.OfType<T>().FirstOrDefault();
            return component != null;
        }
    }
}
