// Stand-in for the Unity engine (not Unity's code): the scene objects and components that src/
// uses, behaving as the README says Unity does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        /// <summary>Copies the whole object: its children in order, its components and its active state.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            return original.Copy(original.name + "(Clone)");
        }

        /// <summary>Takes effect at the end of the frame.</summary>
        public static void Destroy(GameObject obj)
        {
            Player.Destroy(obj);
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;
        public readonly Transform transform;

        /// <summary>A new object stands at the root of the scene.</summary>
        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Player.roots.Add(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
        }

        /// <summary>The first component of that type, or null when there is none.</summary>
        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            return (T)Attach(new T());
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
                Player.Add(behaviour);
            return component;
        }

        internal GameObject Copy(string copyName)
        {
            GameObject copy = new GameObject(copyName) { active = active };
            foreach (Component component in components.Where(c => c != transform))
                copy.Attach(component.Copy());
            foreach (Transform child in transform.children)
                child.gameObject.Copy(child.gameObject.name).transform.SetParent(copy.transform);
            return copy;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            foreach (Component component in components)
                component.destroyed = true;
            foreach (Transform child in transform.children)
                child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>A direct child with that name, or null.</summary>
        public Transform Find(string n)
        {
            return children.FirstOrDefault(c => c.gameObject.name == n);
        }

        /// <summary>The object becomes the last child of p.</summary>
        public void SetParent(Transform p)
        {
            Siblings().Remove(this);
            parent = p;
            Siblings().Add(this);
        }

        internal List<Transform> Siblings()
        {
            return parent != null ? parent.children : Player.roots;
        }

        public int GetSiblingIndex()
        {
            return Siblings().IndexOf(this);
        }

        /// <summary>An index past the last place puts the object last.</summary>
        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings();
            siblings.Remove(this);
            siblings.Insert(Math.Clamp(index, 0, siblings.Count), this);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Calls the method of that name after time seconds, then every repeatRate seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Player.InvokeRepeating(this, methodName, time, repeatRate);
        }

        public void CancelInvoke(string methodName)
        {
            Player.CancelInvoke(this, methodName);
        }
    }
}
