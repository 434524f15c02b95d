/*
 * Stand-in for the Unity engine and TMPro: objects, components and audio, no rendering or sound.
 * The host runs frames through Engine.Frame, which calls each live MonoBehaviour's Update;
 * AddComponent calls Awake and Destroy calls OnDestroy, found by name as Unity does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;

namespace UnityEngine
{
    public struct Vector3(float x, float y, float z)
    {
        public float x = x, y = y, z = z;
        public readonly float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Engine
    {
        /// <summary>Runs one frame of the given length: the clock moves on, then every Update.</summary>
        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>()) Object.Call(behaviour, "Update");
        }
    }

    public class Object : Il2CppObjectBase
    {
        public Object() {}
        public Object(IntPtr pointer) : base(pointer) {}

        internal static void Call(Object target, string method) => target.GetType().GetMethod(method)?.Invoke(target, null);

        public static T[] FindObjectsOfType<T>() => GameObject.Live.SelectMany(g => g.Components).OfType<T>().ToArray();

        /// <summary>
        /// Destruction is immediate in this stub; Unity defers Destroy until after the current
        /// frame's Update.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.Live.Remove(gameObject);
                foreach (var component in gameObject.Components.ToArray()) Destroy(component);
            }
            else if (obj is Component component && component.gameObject.Components.Remove(component))
                Call(component, "OnDestroy");
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = [];
        internal readonly List<Component> Components = [];

        public GameObject() => Live.Add(this);

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), (IntPtr)NewPointer())!;
            component.gameObject = this;
            Components.Add(component);
            // Only Awake runs; Unity also calls OnEnable and, before the first Update, Start,
            // which this stub never calls.
            Call(component, "Awake");
            return component;
        }

        /// <summary>
        /// Children are not searched and includeInactive is ignored, unlike Unity, which also
        /// returns components on the object's descendants.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Components.OfType<T>().ToArray();
    }

    public class Component(IntPtr pointer) : Object(pointer)
    {
        public GameObject gameObject { get; internal set; } = null!;
    }

    public class MonoBehaviour(IntPtr pointer) : Component(pointer);

    public sealed class AudioClip : Object
    {
        private float[] _data = [];
        public string name { get; private init; } = "";
        public float length { get; private init; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = (float)lengthSamples / frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            data.CopyTo(_data, offsetSamples);
            return true;
        }
    }

    /// <summary>Plays nothing: a play prints a line, and isPlaying stays true for the clip's length.</summary>
    public sealed class AudioSource(IntPtr pointer) : Component(pointer)
    {
        private float _until;
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public bool isPlaying => Time.unscaledTime < _until;

        public void PlayOneShot(AudioClip clip)
        {
            Console.WriteLine($"AudioSource: play \"{clip.name}\" ({clip.length:0.00} s) at volume {volume:0.00}");
            _until = Time.unscaledTime + clip.length;
        }

        public void Stop() => _until = 0f;
    }
}

namespace TMPro
{
    public sealed class TextMeshPro(System.IntPtr pointer) : UnityEngine.Component(pointer)
    {
        public string text { get; set; } = "";
    }
}
