// Stand-in for the YooAsset asset package system: reads the one plain JSON asset form.
//
// Opening a package (what the start and the tests call):
//     YooAssets.Initialize();
//     var package = YooAssets.CreatePackage("Art");
//     package.InitializeFromFolder(assetsFolder);   // null: STANDIN_ASSETS, else nearest .../Assets with Bundles
//
// Asset files (all JSON), chosen by extension:
//   .prefab       { "name", "active" (default true), "components": { key: { member: value } }, "children": [nodes] }
//                 key: an engine type's simple name (UnityEngine, .UI, .EventSystems, .U2D, TMPro) or a script's
//                 full type name; "RectTransform" makes the node's transform a RectTransform. Members are fields
//                 (public or [SerializeField]) or settable public properties; values are JSON converted to the
//                 member's type (structs and [Serializable] classes member by member, arrays and lists item by item).
//                 Special values: {"$ref": "Path/In/Asset"} ("" = root: the GameObject, its Transform or its component
//                 of the member's type), {"$asset": "Assets/..."} (another asset), {"$blank": "Name"} (a new named object
//                 of the member's type: art placeholder), {"$sprite": "AtlasName/SpriteName"} (a sprite of an atlas bound
//                 late: an Image showing it gets no sprite until SpriteAtlasManager.atlasRequested's callback delivers that atlas).
//   .mat          { "name", "shader": "Shader/Name", "colors": { "_Key": {"r","g","b","a"} } }
//   .spriteatlas  { "name", "sprites": ["a", "b"] }  (blank placeholder sprites)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.U2D;
using Object = UnityEngine.Object;

namespace YooAsset
{
    /// <summary>Builds asset objects from the package's JSON asset files.</summary>
    internal sealed class AssetReader
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly string[] EngineNamespaces = { "UnityEngine", "UnityEngine.UI", "UnityEngine.EventSystems", "UnityEngine.U2D", "TMPro" };
        private static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>(StringComparer.Ordinal);

        private readonly ResourcePackage _package;
        private readonly Dictionary<string, GameObject> _nodes = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly List<(Component Component, JObject Values)> _values = new List<(Component, JObject)>();

        private AssetReader(ResourcePackage package) { _package = package; }

        internal static Object Read(ResourcePackage package, string location, string file)
        {
            var json = JObject.Parse(File.ReadAllText(file));
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".prefab": return new AssetReader(package).Prefab(json);
                case ".mat": return new AssetReader(package).Material(json);
                case ".spriteatlas": return Atlas(json);
                default: throw new InvalidDataException("Unsupported asset type: " + location);
            }
        }

        private GameObject Prefab(JObject root)
        {
            var go = Node(root, null, "");
            foreach (var (component, values) in _values)
                foreach (var member in values.Properties())
                    SetMember(component, member.Name, member.Value);
            return go;
        }

        private GameObject Node(JObject node, Transform parent, string path)
        {
            var components = node["components"] as JObject;
            var go = EngineLoop.CreateAssetObject((string)node["name"] ?? "GameObject", components?["RectTransform"] != null);
            if (parent != null) go.transform.SetParent(parent, false);
            _nodes.TryAdd(path, go);
            foreach (var entry in components?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var type = ComponentType(entry.Name);
                var component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
                if (entry.Value is JObject values && values.Count > 0) _values.Add((component, values));
            }
            foreach (var child in node["children"] ?? new JArray())
                Node((JObject)child, go.transform, (path.Length == 0 ? "" : path + "/") + ((string)child["name"] ?? "GameObject"));
            if (node["active"] != null && !(bool)node["active"]) go.SetActive(false);
            return go;
        }

        private static Type ComponentType(string key)
        {
            lock (_types)
            {
                if (_types.TryGetValue(key, out var type)) return type;
                var engine = typeof(GameObject).Assembly;
                type = key.Contains('.') ? null : EngineNamespaces.Select(ns => engine.GetType(ns + "." + key)).FirstOrDefault(t => t != null);
                type ??= AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(key)).FirstOrDefault(t => t != null);
                if (type == null || !typeof(Component).IsAssignableFrom(type))
                    throw new InvalidDataException("Unknown component type: " + key);
                return _types[key] = type;
            }
        }

        /// <summary>Sets a field (public or [SerializeField]) or a settable public property from JSON.</summary>
        private void SetMember(object target, string name, JToken value)
        {
            for (var type = target.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                var field = type.GetField(name, Instance);
                if (field != null && !field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)))
                {
                    field.SetValue(target, Convert(value, field.FieldType));
                    return;
                }
                var property = type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (property != null && property.SetMethod != null && property.SetMethod.IsPublic)
                {
                    property.SetValue(target, Convert(value, property.PropertyType));
                    return;
                }
            }
            throw new InvalidDataException("" + target.GetType().Name + " has no serialized member " + name);
        }

        private object Convert(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (token is JObject o)
            {
                if (o["$ref"] != null) return Pick(Node((string)o["$ref"]), type, (string)o["$ref"]);
                if (o["$asset"] != null) return Pick(_package.LoadNow((string)o["$asset"]), type, (string)o["$asset"]);
                if (o["$blank"] != null)
                {
                    var blank = (Object)Activator.CreateInstance(type, true);
                    blank.name = (string)o["$blank"];
                    return blank;
                }
                if (o["$sprite"] != null)
                {
                    var parts = ((string)o["$sprite"]).Split('/');
                    if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) throw new InvalidDataException("$sprite is not Atlas/Sprite: " + o["$sprite"]);
                    return Sprite.LateBound(parts[0], parts[1]);
                }
                if (!typeof(Object).IsAssignableFrom(type))
                {
                    var value = Activator.CreateInstance(type, true);
                    foreach (var member in o.Properties()) SetMember(value, member.Name, member.Value);
                    return value;
                }
            }
            if (token is JArray array && (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var itemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = array.Select(item => Convert(item, itemType)).ToArray();
                var list = type.IsArray ? Array.CreateInstance(itemType, items.Length) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < items.Length; i++)
                    if (type.IsArray) list[i] = items[i];
                    else list.Add(items[i]);
                return list;
            }
            return token.ToObject(type);
        }

        private GameObject Node(string path) =>
            _nodes.TryGetValue(path ?? "", out var go) ? go : throw new InvalidDataException("No node at $ref path: " + path);

        /// <summary>The object itself when it fits the member's type, else its GameObject's component of that type.</summary>
        private static object Pick(Object found, Type type, string where)
        {
            if (type.IsInstanceOfType(found)) return found;
            if (found is GameObject go && typeof(Component).IsAssignableFrom(type) && go.GetComponent(type) is Component c && c != null) return c;
            throw new InvalidDataException("" + where + " has no " + type.Name);
        }

        private Material Material(JObject json)
        {
            var material = new Material(Shader.Find((string)json["shader"])) { name = (string)json["name"] ?? "" };
            foreach (var color in (json["colors"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                material.SetColor(color.Name, (Color)Convert(color.Value, typeof(Color)));
            return material;
        }

        private static SpriteAtlas Atlas(JObject json)
        {
            var sprites = json["sprites"]?.Select(name => new Sprite { name = (string)name }).ToArray();
            return new SpriteAtlas((string)json["name"] ?? "", sprites);
        }
    }
}
