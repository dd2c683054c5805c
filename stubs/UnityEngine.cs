// Stand-in for the Unity engine (UnityEngine and UnityEngine.Networking): the objects, components,
// time and vector maths that the plug-in and the game stand-in call. It is not the engine: there is
// no rendering, physics or networking, and the host steps frames through Host.Game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public virtual string name { get; set; }

        private static bool Alive(Object obj) => (object)obj != null && !obj.destroyed;

        /// False for null and for a destroyed object, as the code's `if (!x)` checks expect.
        public static implicit operator bool(Object obj) => Alive(obj);

        /// A destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => (!Alive(a) && !Alive(b)) || ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => base.Equals(other);

        public override int GetHashCode() => base.GetHashCode();

        /// Destroys at once; a game object's components get their OnDestroy first.
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);
                GameObject.live.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                Call(component, "OnDestroy");
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// Calls a component's message method, such as Awake or Update, private ones too.
        internal static void Call(Component component, string message) =>
            component.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(component, null);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        /// Every component of type T on the live game objects.
        internal static IEnumerable<T> Live<T>() => live.ToArray().SelectMany(gameObject => gameObject.components.OfType<T>());
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        /// Degrees between two directions; 0 when either has no length.
        public static float Angle(Vector3 from, Vector3 to)
        {
            float lengths = from.magnitude * to.magnitude;
            if (lengths == 0f)
                return 0f;
            float cosine = (from.x * to.x + from.y * to.y + from.z * to.z) / lengths;
            return (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, cosine))) * 180.0 / Math.PI);
        }
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction;
        }

        public Vector3 origin { get; }
        public Vector3 direction { get; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
    }

    public enum KeyCode
    {
        G,
        H
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// True on the host, which is the server; a test sets it false to play a client.
        public static bool active { get; set; } = true;
    }
}
