// Stand-in for the Unity engine: the engine's objects, their lifetime and the attributes and
// components that the parts use. Objects stay alive until destroyed, as loaded ones do.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> s_LiveObjects = new List<Object>();

        public Object()
        {
            s_LiveObjects.Add(this);
        }

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            s_LiveObjects.Remove(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            s_LiveObjects.Remove(obj);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.s_LiveObjects.OfType<T>().ToArray();
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public static class Application
    {
        // A built game always runs in play mode.
        public static bool isPlaying => true;
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }
}
