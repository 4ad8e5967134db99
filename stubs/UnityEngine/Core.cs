// Stands in for the game engine: objects, components, behaviours, messages, coroutines and time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unity's Object overrides == so that a destroyed object compares equal to null, but this
    /// class keeps plain reference equality, so a destroyed component still tests as not null here.
    /// </summary>
    public class Object
    {
        public string name { get; set; }

        // Removal is immediate; the loop iterates over copies and skips destroyed components.
        public static void Destroy(Object obj)
        {
            // Only a component is removed here. A GameObject passed in is left as it is, unlike
            // Unity, which destroys it along with its components.
            Component _component = obj as Component;
            if (_component == null || _component.IsDestroyed)
                return;
            _component.IsDestroyed = true;
            _component.gameObject.Components.Remove(_component);
            Engine.Behaviours.Remove(_component as MonoBehaviour);
        }
    }

    public class Component : Object
    {
        internal bool IsDestroyed;

        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public void SendMessage(string methodName)
        {
            gameObject.SendMessage(methodName);
        }

        public void SendMessage(string methodName, object value)
        {
            gameObject.SendMessage(methodName, value);
        }
    }

    /// <summary>
    /// This Transform holds no position, rotation, scale, parent or children, unlike Unity's.
    /// </summary>
    public class Transform : Component
    {
        internal Transform()
        {
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool IsStarted;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutine.Start(this, routine);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private readonly Transform _transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            _transform.gameObject = this;
            Components.Add(_transform);
            All.Add(this);
        }

        public Transform transform
        {
            get { return _transform; }
        }

        /// <summary>
        /// Unity's GameObject.Find returns only active objects and reads a name containing '/' as a
        /// path through the hierarchy. This stub has no active state or hierarchy, so it returns
        /// the first object in creation order whose name matches exactly.
        /// </summary>
        public static GameObject Find(string name)
        {
            return All.Find(g => g.name == name);
        }

        // Creation order is the order the loop runs behaviours in.
        public T AddComponent<T>() where T : Component
        {
            T _component = (T)Activator.CreateInstance(typeof(T), true);
            _component.gameObject = this;
            Components.Add(_component);
            if (_component is MonoBehaviour)
                Engine.Behaviours.Add(_component as MonoBehaviour);
            return _component;
        }

        public Component GetComponent(string type)
        {
            return Components.Find(c => c.GetType().Name == type);
        }

        public void SendMessage(string methodName)
        {
            Send(methodName, null, false);
        }

        public void SendMessage(string methodName, object value)
        {
            Send(methodName, value, true);
        }

        private void Send(string methodName, object value, bool hasValue)
        {
            bool _received = false;
            foreach (Component _component in Components.ToArray())
            {
                MethodInfo _method = Messages.Find(_component.GetType(), methodName, hasValue);
                if (_component.IsDestroyed || _method == null)
                    continue;
                _received = true;
                ParameterInfo[] _parameters = _method.GetParameters();
                Messages.Call(_component, _method, _parameters.Length == 0 ? null : new[] { value }, _parameters);
            }
            if (!_received)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    // Message methods may be private and declared on a base class, so they are found by reflection.
    internal static class Messages
    {
        private static readonly Dictionary<string, MethodInfo> s_cache = new Dictionary<string, MethodInfo>();

        internal static MethodInfo Find(Type type, string name, bool withValue)
        {
            string _key = type.AssemblyQualifiedName + "|" + name + "|" + withValue;
            MethodInfo _found;
            if (s_cache.TryGetValue(_key, out _found))
                return _found;
            MethodInfo _other = null;
            for (Type t = type; _found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (MethodInfo _method in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    int _count = _method.GetParameters().Length;
                    if (_method.Name != name || _count > 1)
                        continue;
                    if ((_count == 1) == withValue)
                        _found = _found ?? _method;
                    else
                        _other = _other ?? _method;
                }
            }
            // A method without a parameter still receives a message sent with a value, and the reverse.
            _found = _found ?? _other;
            s_cache[_key] = _found;
            return _found;
        }

        // Calls a message with no value; returns what it returned, or null when it is missing or fails.
        internal static object Call(Component target, string name)
        {
            MethodInfo _method = Find(target.GetType(), name, false);
            if (_method == null || _method.GetParameters().Length != 0)
                return null;
            return Call(target, _method, null, null);
        }

        internal static object Call(Component target, MethodInfo method, object[] args, ParameterInfo[] parameters)
        {
            try
            {
                if (args != null)
                    args[0] = Convert(args[0], parameters[0].ParameterType);
                return method.Invoke(target, args);
            }
            catch (Exception _error)
            {
                Engine.LogException(_error);
                return null;
            }
        }

        // OnScroll(int) receives the tween's float, as the engine converts message values.
        private static object Convert(object value, Type type)
        {
            if (value == null)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type.IsInstanceOfType(value))
                return value;
            return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private readonly MonoBehaviour _owner;
        private readonly IEnumerator _routine;
        private object _waitFor;
        private float _resumeAt;
        private int _yieldFrame;
        internal bool IsDone;

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _routine = routine;
        }

        // Runs to the first yield at once, as the engine does.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine _coroutine = new Coroutine(owner, routine);
            _coroutine.Step();
            if (!_coroutine.IsDone)
                s_running.Add(_coroutine);
            return _coroutine;
        }

        internal static void StepAll()
        {
            foreach (Coroutine _coroutine in s_running.ToArray())
            {
                if (_coroutine._owner.IsDestroyed)
                    _coroutine.IsDone = true;
                else if (!_coroutine.IsDone && _coroutine.Ready)
                    _coroutine.Step();
            }
            s_running.RemoveAll(c => c.IsDone);
        }

        internal static void Clear()
        {
            s_running.Clear();
        }

        private bool Ready
        {
            get
            {
                if (_waitFor is WWW)
                    return ((WWW)_waitFor).isDone;
                if (_waitFor is Coroutine)
                    return ((Coroutine)_waitFor).IsDone;
                if (_waitFor is WaitForSeconds)
                    return Time.time >= _resumeAt;
                return Time.Frame > _yieldFrame;
            }
        }

        private void Step()
        {
            try
            {
                if (!_routine.MoveNext())
                {
                    IsDone = true;
                    return;
                }
            }
            catch (Exception _error)
            {
                IsDone = true;
                Engine.LogException(_error);
                return;
            }
            _waitFor = _routine.Current;
            _yieldFrame = Time.Frame;
            if (_waitFor is WaitForSeconds)
                _resumeAt = Time.time + ((WaitForSeconds)_waitFor).Seconds;
            else if (_waitFor is IEnumerator)
                _waitFor = Start(_owner, (IEnumerator)_waitFor);
        }
    }

    public static class Time
    {
        internal static int Frame;

        // Seconds since the loop started, at the start of this frame.
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }
}
