// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TextMeshPro) and the Il2CppInterop
// wrappers around it. Not an engine: objects, components and a hierarchy in memory, a clock the host
// advances, and Unity's rule that a destroyed object compares equal to null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine.Events;

namespace Il2CppInterop.Runtime
{
    /// <summary>Only imported by src/; a namespace needs a type for its `using` to compile.</summary>
    public static class Il2CppType { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long next;
        IntPtr pointer;

        /// <summary>Identifies the native object; a copy made by Instantiate gets its own.</summary>
        public IntPtr Pointer => pointer != IntPtr.Zero ? pointer : pointer = new IntPtr(++next);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        protected void NewPointer() => pointer = IntPtr.Zero;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        readonly T[] items;
        protected Il2CppArrayBase(long size) => items = new T[size];
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class Il2CppStructArray<T>(long size) : Il2CppArrayBase<T>(size) where T : unmanaged;

    public sealed class Il2CppReferenceArray<T>(long size) : Il2CppArrayBase<T>(size) where T : Il2CppObjectBase;
}

namespace Il2CppSystem
{
    public delegate void Action();
}

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        bool destroyed;
        public string name { get; set; } = "";

        static bool Alive(Object item) => item is not null && !item.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? Alive(b) && ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies the object and its components (not its children) under the given parent.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Only GameObjects can be copied in this stub, whereas Unity also accepts a component
            // (copying its whole GameObject) and always copies the children too.
            var source = original as GameObject ?? throw new NotSupportedException("The stand-in copies GameObjects only.");
            var copy = new GameObject(source.name + "(Clone)");
            copy.Attach((Component)Activator.CreateInstance(source.transform.GetType()));
            foreach (var component in source.components.Where(c => c is not Transform))
                copy.Attach(component.CloneFor(copy));
            copy.SetActive(source.activeSelf);
            copy.transform.SetParent(parent, false);
            return (T)(Object)copy;
        }

        /// <summary>
        /// Unity delays destruction until the end of the frame and also destroys child GameObjects.
        /// In this stub the object counts as destroyed at once and is detached from its parent,
        /// while its children stay alive.
        /// </summary>
        public static void Destroy(Object item)
        {
            if (item is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (var component in gameObject.components) component.destroyed = true;
            }
            item.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            Attach(new Transform());
        }

        public void SetActive(bool value) => activeSelf = value;

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        /// <summary>A new Transform, such as a RectTransform, takes the place of the old one, as in Unity.</summary>
        internal Component Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform replacement)
            {
                var old = transform;
                components.Remove(old);
                transform = replacement;
                if (old?.parent is not null) replacement.SetParent(old.parent, false);
                old?.SetParent(null, false);
            }
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.NewPointer();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Transform : Component
    {
        readonly List<Transform> children = [];
        public Transform parent { get; private set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform value, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }
    }

    public class RectTransform : Transform { }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The host advances the clock; nothing here reads a real one.</summary>
    public static class Time
    {
        public static float realtimeSinceStartup { get; set; }
        public static float timeScale { get; set; } = 1f;
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction(System.Action action)
    {
        public void Invoke() => action();
        public static implicit operator UnityAction(System.Action action) => new(action);
    }

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = [];
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToList()) call.Invoke(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : Behaviour
    {
        public bool interactable { get; set; } = true;
        public UnityEvent onClick { get; } = new();
    }

    public class GridLayoutGroup : Behaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }
}

namespace Il2CppTMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text { get; set; } = "";
    }
}
