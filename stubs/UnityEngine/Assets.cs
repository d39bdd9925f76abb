// Stand-in for Unity's asset loading (the engine can't be had here): AssetBundle reads the placeholder
// bundle format (a text file listing assets, their child objects and components), Addressables and
// Resources ask StandIn.Engine.AssetProvider; whatever is not there is a blank placeholder of the asked
// type and name. Assets live under the inactive StandIn.Engine.AssetRoot.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using StandIn;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, List<Object>> listed = new Dictionary<string, List<Object>>();
        readonly Dictionary<(string, Type), Object> blanks = new Dictionary<(string, Type), Object>();
        static readonly Dictionary<(string, Type), Type> resolved = new Dictionary<(string, Type), Type>();

        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? Parse(File.ReadAllText(path), Path.GetFileName(path)) : null;
        public static AssetBundle LoadFromMemory(byte[] binary) => binary == null ? null : Parse(Encoding.UTF8.GetString(binary), "");
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : Parse(new StreamReader(stream).ReadToEnd(), "");

        static string Key(string name) => Path.GetFileNameWithoutExtension(name ?? "").ToLowerInvariant();

        // Lines: "<Type> <name> [Component ...]" at the top; below a GameObject, two spaces per depth,
        // "<childName> [Component ...]".
        static AssetBundle Parse(string text, string name)
        {
            var bundle = new AssetBundle { name = name };
            var stack = new List<GameObject>();
            foreach (string line in text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                string[] words = Words(trimmed);
                if (depth == 0)
                {
                    if (words.Length < 2) continue;
                    Type type = Resolve(words[0], typeof(Object)) ?? typeof(GameObject);
                    Object asset = Engine.Placeholder(type, words[1]);
                    if (asset is Component c) asset = c.gameObject;
                    if (asset is GameObject g)
                    {
                        AddComponents(g, words.Skip(2));
                        stack.Clear();
                        stack.Add(g);
                    }
                    string key = Key(words[1]);
                    if (!bundle.listed.TryGetValue(key, out List<Object> list)) bundle.listed[key] = list = new List<Object>();
                    list.Add(asset);
                    continue;
                }
                if (depth > stack.Count) continue;
                var child = new GameObject(words[0]);
                child.transform.SetParent(stack[depth - 1].transform, false);
                AddComponents(child, words.Skip(1));
                stack.RemoveRange(depth, stack.Count - depth);
                stack.Add(child);
            }
            return bundle;
        }

        // Words split by blanks; a "quoted name" may hold blanks.
        static string[] Words(string line)
        {
            var words = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                bool quoted = line[i] == '"';
                int start = quoted ? i + 1 : i, end = quoted ? line.IndexOf('"', start) : start;
                if (quoted && end < 0) end = line.Length;
                while (!quoted && end < line.Length && !char.IsWhiteSpace(line[end])) end++;
                words.Add(line.Substring(start, end - start));
                i = end + (quoted ? 1 : 0);
            }
            return words.ToArray();
        }

        static void AddComponents(GameObject g, IEnumerable<string> names)
        {
            foreach (string n in names)
            {
                Type t = Resolve(n, typeof(Component));
                if (t == null || t.IsAbstract) Debug.LogWarning($"[AssetBundle] no component type {n} for {g.name}");
                else if (!g.GetComponent(t)) g.AddComponent(t);
            }
        }

        // A simple type name among the loaded assemblies: UnityEngine's first, then RoR2's, then the rest.
        static Type Resolve(string simpleName, Type baseType)
        {
            if (resolved.TryGetValue((simpleName, baseType), out Type t)) return t;
            Assembly own = typeof(Object).Assembly;
            IEnumerable<Assembly> order = new[] { own }
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "RoR2"))
                .Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != own && a.GetName().Name != "RoR2"));
            foreach (Assembly a in order)
            {
                Type[] types;
                try { types = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                t = types.FirstOrDefault(x => x.Name == simpleName && baseType.IsAssignableFrom(x));
                if (t != null) break;
            }
            return resolved[(simpleName, baseType)] = t;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name, Type type)
        {
            string key = Key(name);
            if (listed.TryGetValue(key, out List<Object> list))
            {
                foreach (Object o in list)
                {
                    if (type.IsInstanceOfType(o)) return o;
                    if (o is GameObject g && typeof(Component).IsAssignableFrom(type) && g.GetComponent(type) is Component c) return c;
                }
            }
            if (type == typeof(Object)) type = typeof(GameObject);
            // A name the bundle does not list still gives an object: a blank placeholder of the
            // asked type (a GameObject when Object is asked), kept per name and type and made
            // again once destroyed, where Unity's LoadAsset gives null.
            if (!blanks.TryGetValue((key, type), out Object blank) || !blank)
                blanks[(key, type)] = blank = Engine.Placeholder(type, Path.GetFileNameWithoutExtension(name));
            return blank;
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object o in listed.Values.SelectMany(l => l).Concat(blanks.Values)) Engine.DestroyNow(o);
            destroyed = true;
        }
    }

}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // Loads finish at once: handles are done when made, and Completed handlers run when added.
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result;
        readonly bool valid;
        internal AsyncOperationHandle(TObject result) { this.result = result; valid = true; }
        public TObject Result => result;
        public AsyncOperationStatus Status => valid ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.None;
        public bool IsDone => true;
        public TObject WaitForCompletion() => result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value?.Invoke(this); remove { } }
    }

}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<(string, Type), Object> cache = new Dictionary<(string, Type), Object>();

        // The game's own asset from StandIn.Engine.AssetProvider, else a blank placeholder named after
        // the key's last path segment (the same one for every load of the key).
        internal static Object Find(string key, Type type)
        {
            if (type == typeof(Object)) type = typeof(GameObject);
            if (cache.TryGetValue((key, type), out Object o) && o) return o;
            o = Engine.AssetProvider?.Invoke(key, type);
            if (o is GameObject g && typeof(Component).IsAssignableFrom(type)) o = g.GetComponent(type);
            if (!type.IsInstanceOfType(o)) o = Engine.Placeholder(type, Path.GetFileNameWithoutExtension(key.Replace('\\', '/').Split('/').Last()));
            return cache[(key, type)] = o;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            object result = typeof(Object).IsAssignableFrom(typeof(TObject)) ? Find(key?.ToString() ?? "", typeof(TObject)) : null;
            // The handle reports Succeeded even when the key matches nothing, since Find then
            // hands back a placeholder, whereas a Unity handle for a key it cannot find ends as
            // Failed.
            return new AsyncOperationHandle<TObject>((TObject)result);
        }
        /// <summary>
        /// Both Release overloads do nothing here, so nothing is unloaded and the cached object
        /// stays, while Unity's Release lowers the reference count and can unload the asset.
        /// </summary>
        public static void Release<TObject>(TObject obj) { }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
