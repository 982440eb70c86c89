// Stand-in for the Unity engine's Instantiate: deep-clones a GameObject tree with its components' serialized
// fields; references into the cloned tree point at the clones, references outside it stay as they were.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.StandIn;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject CloneTree(GameObject source, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy;
            using (Engine.DeferAwake())
            {
                bool assets = Engine.CreatingAssets;
                Engine.CreatingAssets = false;
                try
                {
                    copy = CreateShells(source, map);
                    foreach (var pair in map.ToList())
                        if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
                    foreach (var pair in map.ToList())
                        if (pair.Key is Transform st) ((Transform)pair.Value).CopyFrom(st);
                    copy.name = source.name + "(Clone)";
                    if (parent != null) copy.transform.SetParent(parent, worldStays);
                    if (pos.HasValue) copy.transform.position = pos.Value;
                    if (rot.HasValue) copy.transform.rotation = rot.Value;
                }
                finally { Engine.CreatingAssets = assets; }
            }
            return copy;
        }

        static GameObject CreateShells(GameObject src, Dictionary<object, object> map)
        {
            var types = src.components.Skip(1).Where(c => !c.destroyed).Select(c => c.GetType()).ToArray();
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.activeSelfFlag = src.activeSelfFlag;
            go.tag = src.tag; go.layer = src.layer;
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src.components.Skip(1).Where(c => !c.destroyed))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
            }
            foreach (var child in src.transform.children.ToList())
            {
                var cc = CreateShells(child.gameObject, map);
                cc.transform.parentRef = go.transform;
                go.transform.children.Add(cc.transform);
            }
            // Register the components with the loop only now (Awake deferred to the end of Instantiate).
            foreach (var c in go.components.Skip(1).ToList()) Engine.ComponentAdded(c);
            return go;
        }

        static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            for (var k = t; k != null && k != typeof(Object) && k != typeof(Component) && k != typeof(Behaviour) && k != typeof(MonoBehaviour); k = k.BaseType)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    yield return f;
        }

        static bool Serialized(FieldInfo f, bool engine)
        {
            if (f.IsNotSerialized || f.IsInitOnly && !engine) return false;
            if (engine) return !typeof(Delegate).IsAssignableFrom(f.FieldType) || f.FieldType == typeof(Delegate);
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true) || f.IsDefined(typeof(SerializeReference), true);
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in Fields(src.GetType()))
            {
                if (!Serialized(f, IsEngineType(f.DeclaringType))) continue;
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
            }
        }

        internal static object CopyPlain(object src, Dictionary<object, object> map)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var dst = Activator.CreateInstance(src.GetType(), true);
            map[src] = dst;
            CopyFields(src, dst, map);
            return dst;
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || t.IsValueType && IsEngineType(t)) return v;
            if (map.TryGetValue(v, out var mapped)) return mapped;
            if (v is Object) return v;
            if (depth > 16) return v;
            if (v is Array arr)
            {
                var n = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) n.SetValue(CopyValue(arr.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var item in (IList)v) list.Add(CopyValue(item, map, depth + 1));
                return list;
            }
            if (typeof(Delegate).IsAssignableFrom(t)) return v;
            if (t.IsValueType) return v;
            if (t.IsSerializable || IsEngineType(t))
            {
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return v;
                var dst = Activator.CreateInstance(t, true);
                // Recording the copy makes every reference to one plain object inside the tree
                // reach a single shared copy, whereas Unity serializes such objects by value, so
                // without [SerializeReference] each field there gets its own copy.
                map[v] = dst;
                bool engine = IsEngineType(t);
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsNotSerialized) continue;
                    // [SerializeReference] is not checked here, so a private field carrying only
                    // that attribute inside a nested object is left uncopied, though Unity
                    // serializes it.
                    if (!engine && !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(v), map, depth + 1));
                }
                return dst;
            }
            // A public field holding a class that is neither [Serializable] nor an engine type
            // keeps the source's reference, whereas Unity skips such a field and the clone keeps
            // its own initial value.
            return v;
        }
    }
}
