// Stand-in for Unity's engine, not Unity: objects, components, and the engine's part of running them.
// AddComponent calls Awake; a frame calls Start once before the first Update, then Update, then steps the
// coroutines; quitting calls OnApplicationQuit. These methods are found by name, as Unity finds them.
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        internal virtual bool Alive { get{return !destroyed;} }

        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // the stand-in has one scene that is never unloaded, so every object stays
        }

        /// false once Destroy was called on the object, as in Unity
        public static implicit operator bool(Object obj)
        {
            return obj != null && obj.Alive;
        }
    }

    public class GameObject : Object
    {
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            component.gameObject = this;
            Engine.Add(component);
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject {get; internal set;}

        internal override bool Alive { get{return !destroyed && gameObject;} }

        /// runs the coroutine at once up to its first yield; frames step it on from there
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Engine.StartCoroutine(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    /// The engine's part, not a Unity class: the host calls Frame() once a frame and Quit() at the end.
    public static class Engine
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void StartCoroutine(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Step(coroutine);
        }

        static void Step(Coroutine coroutine)
        {
            var www = coroutine.routine.Current as WWW;
            bool waiting = www != null && !www.isDone;
            if(!coroutine.owner || !waiting && !coroutine.routine.MoveNext())
            {
                coroutines.Remove(coroutine);
            }
        }

        public static void Frame()
        {
            var current = behaviours.ToArray();
            foreach(var behaviour in current)
            {
                if(started.Add(behaviour))
                {
                    Call(behaviour, "Start");
                }
            }
            foreach(var behaviour in current)
            {
                Call(behaviour, "Update");
            }
            foreach(var coroutine in coroutines.ToArray())
            {
                Step(coroutine);
            }
        }

        public static void Quit()
        {
            foreach(var behaviour in behaviours)
            {
                Call(behaviour, "OnApplicationQuit");
            }
        }

        /// calls the method only while the behaviour is alive: a destroyed one gets no more calls
        static void Call(MonoBehaviour behaviour, string name)
        {
            var method = behaviour.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if(method != null && behaviour)
            {
                method.Invoke(behaviour, null);
            }
        }
    }
}
