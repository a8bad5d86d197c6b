/*
 * Stand-in for UnityEngine.Object and Resources: every engine object is registered while it
 * lives. A destroyed object compares equal to null, as in Unity, and Resources.FindObjectsOfTypeAll
 * returns the live objects of a type. Destroy acts at once instead of at the end of the frame.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> LiveObjects = new List<Object>();
        private bool destroyed;
        private bool dying;
        private string objectName = string.Empty;

        public Object()
        {
            LiveObjects.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        /// <summary>
        /// Every behaviour that goes gets OnDestroy while the whole hierarchy is still alive; only
        /// then are the objects marked destroyed and taken out of the hierarchy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null || obj.dying)
                return;
            List<Object> doomed = obj.WithDependents().ToList();
            foreach (Object dependent in doomed)
                dependent.dying = true;
            foreach (MonoBehaviour behaviour in doomed.OfType<MonoBehaviour>())
                behaviour.SendMessage("OnDestroy");
            foreach (Object dependent in doomed)
            {
                dependent.destroyed = true;
                LiveObjects.Remove(dependent);
            }
            obj.Detach();
        }

        internal virtual IEnumerable<Object> WithDependents()
        {
            yield return this;
        }

        internal virtual void Detach()
        {
        }

        internal static T[] FindLive<T>()
        {
            return LiveObjects.OfType<T>().ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a);
            bool bNull = IsNull(b);
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !IsNull(obj);
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool IsNull(Object obj)
        {
            return ReferenceEquals(obj, null) || obj.destroyed;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindLive<T>();
        }
    }
}
