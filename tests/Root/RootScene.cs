using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Tests.Root
{
    /// <summary>
    /// A fresh engine loop and player-prefs folder for each test, and the engine's way of building a
    /// scene's objects: serialized fields set before the object wakes.
    /// </summary>
    public class RootScene : IDisposable
    {
        private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "root-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldDataPath = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");

        public RootScene()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", _dataPath);
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", _oldDataPath);
            try { Directory.Delete(_dataPath, true); } catch (IOException) { }
        }

        /// <summary>
        /// Adds T to a new object with its serialized fields (name, value pairs) set, then wakes it.
        /// </summary>
        protected static T Create<T>(string name, params object[] fields) where T : Component
        {
            var go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            for (int i = 0; i < fields.Length; i += 2)
            {
                SetSerialized(component, (string)fields[i], fields[i + 1]);
            }
            go.SetActive(true);
            return component;
        }

        /// <summary>Sets a serialized field as the engine does, the way the Player builds its first scene.</summary>
        internal static void SetSerialized(object target, string field, object value) => FirstScene.SetSerialized(target, field, value);

        /// <summary>Raises an event of the object as its own code would.</summary>
        internal static void Raise(object target, string eventName, params object[] args)
        {
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo field = t.GetField(eventName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field != null)
                {
                    ((Delegate)field.GetValue(target))?.DynamicInvoke(args);
                    return;
                }
            }
            throw new MissingMemberException(target.GetType().Name, eventName);
        }
    }
}
