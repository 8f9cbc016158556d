// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour): the engine is not rebuilt. AddComponent sends Awake and Destroy sends OnDestroy at
// once, where Unity would defer the latter to the end of the frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool _destroyed;

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            if (obj == null || obj._destroyed) return;
            obj._destroyed = true;
            if (obj is Component component)
            {
                component.gameObject?.Remove(component);
                component.Send("OnDestroy");
            }
        }

        /// <summary>False for null and for a destroyed object, as in Unity.</summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj._destroyed;
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            component.Send("Awake");
            return component;
        }

        internal void Remove(Component component) => _components.Remove(component);

        internal Component[] Find(Type type) => _components.Where(type.IsInstanceOfType).ToArray();

        /// <summary>Calls the named message method on every enabled behaviour of this object that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var component in _components.ToArray())
                if (component is not Behaviour behaviour || behaviour.enabled) component.Send(methodName);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type) => gameObject?.Find(type).FirstOrDefault();

        public Component[] GetComponents(Type type) => gameObject?.Find(type) ?? Array.Empty<Component>();

        internal void Send(string message)
        {
            var method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            // As in Unity, an exception in a message is logged and the frame goes on.
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException ex) { Console.WriteLine("[Exception] " + ex.InnerException); }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
