// Stand-in for the game's HG library (HG.dll; the game can't be had here): blendable camera values and the
// opt-in attribute search the game uses to find console commands and achievements.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HG.BlendableTypes
{
    public struct BlendableFloat
    {
        public float value;
        public float alpha;

        public static implicit operator BlendableFloat(float value) => new BlendableFloat { value = value, alpha = 1f };
    }

    public struct BlendableVector3
    {
        public Vector3 value;
        public float alpha;

        public static implicit operator BlendableVector3(Vector3 value) => new BlendableVector3 { value = value, alpha = 1f };
    }
}

namespace HG.Reflection
{
    // Found only in assemblies that carry [assembly: SearchableAttribute.OptIn], as in the game.
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public class SearchableAttribute : Attribute
    {
        public object target { get; private set; }

        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute
        {
        }

        private static readonly List<SearchableAttribute> found = new List<SearchableAttribute>();
        private static readonly HashSet<Assembly> searched = new HashSet<Assembly>();

        public static List<SearchableAttribute> GetInstances<T>() where T : SearchableAttribute
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (!searched.Add(assembly) || assembly.GetCustomAttribute<OptInAttribute>() == null) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;
                foreach (Type type in types)
                {
                    Collect(type);
                    foreach (MemberInfo member in type.GetMembers(all)) if (!(member is Type)) Collect(member);
                }
            }
            return found.FindAll(a => a is T);
        }

        private static void Collect(MemberInfo member)
        {
            foreach (SearchableAttribute attribute in member.GetCustomAttributes<SearchableAttribute>(false))
            {
                attribute.target = member;
                found.Add(attribute);
            }
        }
    }
}
