// Stand-in for the Unity engine: JsonUtility, with Unity's rule (public fields and [SerializeField] fields whose type
// is a primitive, string, enum, [Serializable] type, array or List of those), done with Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            DateParseHandling = DateParseHandling.None
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? string.Empty : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, Settings);

        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        private sealed class UnityFieldResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var type = objectType; type != null && type != typeof(object); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if ((field.IsPublic || field.IsDefined(typeof(SerializeField), false))
                            && !field.IsInitOnly
                            && !field.IsNotSerialized
                            && IsSerializable(field.FieldType))
                        {
                            members.Add(field);
                        }
                    }
                }

                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                property.Readable = true;
                property.Writable = true;
                return property;
            }

            private static bool IsSerializable(Type type)
            {
                if (type.IsArray)
                {
                    return type.GetArrayRank() == 1 && IsSerializableElement(type.GetElementType());
                }

                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    return IsSerializableElement(type.GetGenericArguments()[0]);
                }

                return IsSerializableElement(type);
            }

            private static bool IsSerializableElement(Type type) =>
                type.IsPrimitive || type.IsEnum || type == typeof(string)
                || (!type.IsArray && !type.IsGenericType && !type.IsAbstract
                    && !typeof(Object).IsAssignableFrom(type) && (type.Attributes & TypeAttributes.Serializable) != 0);
        }
    }
}
