/*
 * Stand-in for Unity's scene objects: GameObject, Component, Transform, Behaviour and
 * MonoBehaviour. A GameObject holds components and a transform hierarchy; destroying it destroys
 * its components and children too, after OnDestroy has run on every behaviour among them.
 * GetComponentsInChildren walks the hierarchy depth first, skipping inactive objects unless asked
 * to include them. Unity calls a behaviour's messages (Update, OnDestroy, ...) by name, and so
 * does MonoBehaviour.SendMessage here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity also runs Awake, and OnEnable when the object is active, on an added MonoBehaviour;
    /// this stub runs neither, and it lets a second Transform be added.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Unity sends OnEnable or OnDisable to the behaviours when their active state changes;
            // this stub only sets the flag.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject gameObject, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !gameObject.activeInHierarchy)
                return;
            found.AddRange(gameObject.components.OfType<T>());
            foreach (Transform child in gameObject.transform.children.ToArray())
                Collect(child.gameObject, includeInactive, found);
        }

        internal override IEnumerable<Object> WithDependents()
        {
            yield return this;
            foreach (Component component in components)
                yield return component;
            foreach (Transform child in transform.children)
            {
                foreach (Object dependent in child.gameObject.WithDependents())
                    yield return dependent;
            }
        }

        internal override void Detach()
        {
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void Detach()
        {
            gameObject.components.Remove(this);
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>
        /// worldPositionStays is ignored, because these transforms have no position; Unity keeps or
        /// recomputes the world pose by it.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (!ReferenceEquals(parent, null))
                parent.children.Remove(this);
            parent = newParent;
            if (!ReferenceEquals(newParent, null))
                newParent.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Unity's SendMessage calls the method on every MonoBehaviour of the game object and logs
        /// an error when none has it; this stub calls only this behaviour, and a missing method
        /// does nothing.
        /// </summary>
        public void SendMessage(string methodName)
        {
            MethodInfo method;
            if (!Messages.TryGetValue((GetType(), methodName), out method))
            {
                for (Type type = GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(methodName, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                Messages[(GetType(), methodName)] = method;
            }
            if (method != null)
                method.Invoke(this, null);
        }
    }
}
