// Stand-in for Unity's JsonUtility, handed on to Newtonsoft.Json with Unity's field rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFields(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        public static string ToJson(object obj) => obj == null ? "" : JsonConvert.SerializeObject(obj, settings);

        // Public and [SerializeField] instance fields, no properties; null strings and lists are written empty.
        sealed class UnityFields : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var fields = new List<MemberInfo>();
                // Field types go unchecked here: a field of a custom class or struct type is
                // written even when that type lacks [Serializable], whereas Unity leaves such
                // fields out.
                for (var t = objectType; t != null && t != typeof(object); t = t.BaseType)
                    fields.InsertRange(0, t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .Where(f => !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))
                                    && !typeof(Delegate).IsAssignableFrom(f.FieldType) && !typeof(IDictionary).IsAssignableFrom(f.FieldType)));
                return fields;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.ValueProvider = new EmptyForNull(p.ValueProvider, ((FieldInfo)member).FieldType);
                return p;
            }
        }

        sealed class EmptyForNull : IValueProvider
        {
            readonly IValueProvider inner;
            readonly Type type;
            public EmptyForNull(IValueProvider inner, Type type) { this.inner = inner; this.type = type; }
            public void SetValue(object target, object value) => inner.SetValue(target, value);
            public object GetValue(object target) => inner.GetValue(target) ?? (type == typeof(string) ? ""
                : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0)
                : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? Activator.CreateInstance(type) : null);
        }
    }
}
