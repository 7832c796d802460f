// Stand-in for the Unity engine (namespace UnityEngine), which is not on these machines: only what
// src/ calls, plus the engine's own part (the scene, a frame step, held keys and the inspector's
// serialized fields) through which example/ and tests/ drive it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// A position or direction in metres.
    /// </summary>
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        /// <summary>
        /// This direction with a length of one, or zero where it is too short to have a direction.
        /// </summary>
        public Vector3 normalized
        {
            get
            {
                float length = magnitude;
                return length > 1e-5f ? new Vector3(x / length, y / length, z / length) : new Vector3();
            }
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    /// <summary>
    /// A rotation, as a unit quaternion.
    /// </summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Turns z degrees about the z axis, then x about the x axis, then y about the y axis.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return About(0f, 1f, 0f, y) * About(1f, 0f, 0f, x) * About(0f, 0f, 1f, z);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        /// <summary>
        /// Rotates v: v + w t + u x t, where u is the vector part and t = 2 u x v.
        /// </summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + q.y * tz - q.z * ty,
                v.y + q.w * ty + q.z * tx - q.x * tz,
                v.z + q.w * tz + q.x * ty - q.y * tx);
        }

        private static Quaternion About(float axisX, float axisY, float axisZ, float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            float sin = MathF.Sin(half);
            return new Quaternion(axisX * sin, axisY * sin, axisZ * sin, MathF.Cos(half));
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => MathF.Abs(f);

        /// <summary>
        /// Interpolates from a to b, with t clamped to 0..1.
        /// </summary>
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        /// <summary>
        /// Moves current toward target over one frame of Time.deltaTime as a critically damped
        /// spring that settles in about smoothTime, carrying its velocity from frame to frame.
        /// </summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime)
        {
            float omega = 2f / smoothTime;
            float deltaTime = Time.deltaTime;
            float change = current - target;
            float rate = currentVelocity + omega * change;
            float decay = MathF.Exp(-omega * deltaTime);
            currentVelocity = (currentVelocity - omega * rate * deltaTime) * decay;
            return target + (change + rate * deltaTime) * decay;
        }
    }

    public static class Time
    {
        /// <summary>
        /// The length of the current frame in seconds, set by Engine.Step.
        /// </summary>
        public static float deltaTime { get; internal set; }

        /// <summary>
        /// Seconds since the engine started, advanced by Engine.Step.
        /// </summary>
        public static float time { get; internal set; }
    }

    /// <summary>
    /// Writes messages to the console; warnings and errors go to standard error.
    /// </summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    /// <summary>
    /// A set of layers, one bit a layer.
    /// </summary>
    public struct LayerMask
    {
        private int _mask;

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };
    }

    public enum KeyCode
    {
        Space,
        LeftControl
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> heldKeys = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => heldKeys.Contains(key);

        /// <summary>
        /// The driver's part: holds the key down, or lets it go.
        /// </summary>
        public static void SetKey(KeyCode key, bool held)
        {
            if (held)
            {
                heldKeys.Add(key);
            }
            else
            {
                heldKeys.Remove(key);
            }
        }
    }

    public class Transform
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        /// <summary>
        /// Turns a world direction into this transform's own space, by the inverse of its rotation.
        /// </summary>
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    /// <summary>
    /// An object of the scene, holding its components in the order they were added.
    /// </summary>
    public class GameObject
    {
        private readonly List<Component> _components = new List<Component>();

        public string name;
        public int layer;
        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            Engine.gameObjects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in _components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return default;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// Its isGrounded is set by whoever drives it.
    /// </summary>
    public class CharacterController : Component
    {
        public bool isGrounded;
    }

    /// <summary>
    /// A box about its object's position, aligned with the world's axes.
    /// </summary>
    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = new Vector3(1f, 1f, 1f);
    }

    /// <summary>
    /// A named animator controller asset.
    /// </summary>
    public class RuntimeAnimatorController
    {
        public string name;
    }

    /// <summary>
    /// Keeps each parameter's value and the state last played.
    /// </summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _parameters = new Dictionary<int, object>();
        private RuntimeAnimatorController _controller;

        public static int StringToHash(string name) => name.GetHashCode();

        /// <summary>
        /// Assigning a controller resets the parameters and the state.
        /// </summary>
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => _controller;
            set
            {
                _controller = value;
                _parameters.Clear();
                CurrentStateName = null;
            }
        }

        /// <summary>
        /// The name of the state last played.
        /// </summary>
        public string CurrentStateName { get; private set; }

        public void SetFloat(int id, float value) => _parameters[id] = value;
        public void SetInteger(int id, int value) => _parameters[id] = value;
        public void SetBool(int id, bool value) => _parameters[id] = value;
        public void Play(string stateName) => CurrentStateName = stateName;

        /// <summary>
        /// Reads a parameter back: its default while it is unset, and a cast error where it was
        /// set as another type.
        /// </summary>
        public float GetFloat(string name) => (float)_parameters.GetValueOrDefault(StringToHash(name), 0f);
        public int GetInteger(string name) => (int)_parameters.GetValueOrDefault(StringToHash(name), 0);
        public bool GetBool(string name) => (bool)_parameters.GetValueOrDefault(StringToHash(name), false);
    }

    public static class Physics
    {
        /// <summary>
        /// True when the ray meets, within maxDistance, the BoxCollider of an object on one of the
        /// mask's layers.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            direction = direction.normalized;
            foreach (GameObject gameObject in Engine.gameObjects)
            {
                BoxCollider box = gameObject.GetComponent<BoxCollider>();
                if (box == null || (layerMask & (1 << gameObject.layer)) == 0)
                {
                    continue;
                }
                Vector3 min = gameObject.transform.position + box.center - box.size * 0.5f;
                Vector3 max = min + box.size;
                float near = 0f;
                float far = maxDistance;
                if (Slab(origin.x, direction.x, min.x, max.x, ref near, ref far)
                    && Slab(origin.y, direction.y, min.y, max.y, ref near, ref far)
                    && Slab(origin.z, direction.z, min.z, max.z, ref near, ref far))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Narrows near..far, the distances along the ray, to where it lies between min and max on
        /// one axis; false once nothing is left.
        /// </summary>
        private static bool Slab(float origin, float direction, float min, float max, ref float near, ref float far)
        {
            if (direction == 0f)
            {
                return origin >= min && origin <= max;
            }
            float first = (min - origin) / direction;
            float second = (max - origin) / direction;
            near = MathF.Max(near, MathF.Min(first, second));
            far = MathF.Min(far, MathF.Max(first, second));
            return near <= far;
        }
    }

    /// <summary>
    /// The engine's own part, for whoever drives it: the scene, the frame step and the inspector.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();

        /// <summary>
        /// Runs one frame: sets Time.deltaTime, advances Time.time and calls Update on each enabled
        /// MonoBehaviour, in the order they were added.
        /// </summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.enabled)
                {
                    behaviour.GetType()
                        .GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
            }
        }

        /// <summary>
        /// Empties the scene, sets the clock back to zero and lets go of every key.
        /// </summary>
        public static void Reset()
        {
            gameObjects.Clear();
            behaviours.Clear();
            Input.heldKeys.Clear();
            Time.time = 0f;
        }

        /// <summary>
        /// Sets a serialized field of a component, as the inspector does.
        /// </summary>
        public static void SetSerializedField(Component component, string field, object value)
        {
            component.GetType()
                .GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .SetValue(component, value);
        }
    }
}
