// Stand-in for Unity's JsonUtility (UnityEngine): public and [SerializeField] fields, lists, arrays and nested [Serializable] classes, via Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        sealed class FieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type t)
            {
                var r = new List<MemberInfo>();
                for (Type b = t; b != null && b != typeof(object) && b != typeof(Object); b = b.BaseType)
                {
                    var level = new List<MemberInfo>();
                    foreach (FieldInfo f in b.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) level.Add(f);
                    r.InsertRange(0, level);
                }
                return r;
            }
            protected override JsonProperty CreateProperty(MemberInfo m, MemberSerialization ms)
            {
                JsonProperty p = base.CreateProperty(m, ms);
                p.Readable = p.Writable = true;
                return p;
            }
        }

        /// <summary>
        /// Newtonsoft here also handles dictionaries, top-level arrays and primitives, and FromJson
        /// accepts any type; Unity's JsonUtility skips dictionary fields and supports only plain
        /// classes and structs at the top level, refusing UnityEngine.Object types in FromJson.
        /// </summary>
        static readonly JsonSerializer s_Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            FloatFormatHandling = FloatFormatHandling.DefaultValue,
        });

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                s_Serializer.Serialize(w, obj);
            return sw.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            using (var r = new JsonTextReader(new StringReader(json)))
                return s_Serializer.Deserialize(r, type);
        }
    }
}
