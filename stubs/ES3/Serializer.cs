// Stand-in for Easy Save 3 (JSON reading and writing behind ES3): written from the plug-in's calls; not Easy Save's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using ES3Types;

namespace ES3Internal
{
    internal static class Serializer
    {
        private static readonly Dictionary<Type, ES3Type> CustomTypes = new Dictionary<Type, ES3Type>();
        private static readonly HashSet<Assembly> ScannedAssemblies = new HashSet<Assembly>();
        private static readonly Dictionary<string, Type> TypesByName = new Dictionary<string, Type>();

        private static ES3Type CustomType(Type type)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic || !ScannedAssemblies.Add(assembly)) continue;
                if (assembly != typeof(ES3Type).Assembly && assembly.GetReferencedAssemblies().All(n => n.Name != typeof(ES3Type).Assembly.GetName().Name)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type candidate in types)
                {
                    if (candidate.IsAbstract || candidate.ContainsGenericParameters || !typeof(ES3Type).IsAssignableFrom(candidate)) continue;
                    if (candidate.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) continue;
                    var instance = (ES3Type)Activator.CreateInstance(candidate, true);
                    CustomTypes[instance.type] = instance;
                }
            }
            return CustomTypes.TryGetValue(type, out ES3Type found) ? found : null;
        }

        internal static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (TypesByName.TryGetValue(name, out Type cached)) return cached;
            Type type = Type.GetType(name);
            if (type == null)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    type = assembly.GetType(name);
                    if (type != null) break;
                }
            }
            if (type != null) TypesByName[name] = type;
            return type;
        }

        private static bool IsNumeric(Type type) => type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
            || type == typeof(sbyte) || type == typeof(ushort) || type == typeof(uint) || type == typeof(ulong)
            || type == typeof(float) || type == typeof(double) || type == typeof(decimal);

        private static Type DictionaryInterface(Type type) => type.GetInterfaces().Append(type)
            .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));

        private static Type ListElement(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) ? type.GetGenericArguments()[0] : null;

        private static bool HasAttribute(MemberInfo member) => member.GetCustomAttributes(true).Any(a =>
            a is ES3SerializableAttribute || a.GetType().FullName is "UnityEngine.SerializeField" or "UnityEngine.SerializeFieldAttribute");

        /// <summary>Public fields, plus fields and properties marked [ES3Serializable] or [SerializeField], most derived first.</summary>
        private static List<MemberInfo> Members(Type type)
        {
            var members = new List<MemberInfo>();
            var names = new HashSet<string>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(flags))
                {
                    if (field.IsNotSerialized || field.Name.Contains('<')) continue;
                    if ((field.IsPublic || HasAttribute(field)) && names.Add(field.Name)) members.Add(field);
                }
                foreach (PropertyInfo property in t.GetProperties(flags))
                {
                    if (property.GetIndexParameters().Length > 0 || !property.CanRead || property.GetSetMethod(true) == null) continue;
                    if (HasAttribute(property) && names.Add(property.Name)) members.Add(property);
                }
            }
            return members;
        }

        internal static JsonNode Write(object value, Type declared)
        {
            if (value == null) return null;
            Type type = value.GetType();
            ES3Type custom = CustomType(type);
            if (custom != null)
            {
                var writer = new ES3Writer();
                custom.Write(value, writer);
                return writer.Node;
            }
            switch (value)
            {
                case string s: return JsonValue.Create(s);
                case char c: return JsonValue.Create(c.ToString());
                case bool b: return JsonValue.Create(b);
                case Enum e: return JsonValue.Create(Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case int i: return JsonValue.Create(i);
                case long l: return JsonValue.Create(l);
                case short sh: return JsonValue.Create(sh);
                case byte by: return JsonValue.Create(by);
                case sbyte sb: return JsonValue.Create(sb);
                case ushort us: return JsonValue.Create(us);
                case uint ui: return JsonValue.Create(ui);
                case ulong ul: return JsonValue.Create(ul);
                case float f: return JsonValue.Create(f);
                case double d: return JsonValue.Create(d);
                case decimal m: return JsonValue.Create(m);
            }
            if (type.IsArray)
            {
                var array = new JsonArray();
                foreach (object item in (Array)value) array.Add(Write(item, type.GetElementType()));
                return array;
            }
            Type dictionary = DictionaryInterface(type);
            if (dictionary != null)
            {
                Type[] args = dictionary.GetGenericArguments();
                var array = new JsonArray();
                foreach (DictionaryEntry pair in (IDictionary)value)
                    array.Add(new JsonObject { ["key"] = Write(pair.Key, args[0]), ["value"] = Write(pair.Value, args[1]) });
                return array;
            }
            Type element = ListElement(type);
            if (element != null)
            {
                var array = new JsonArray();
                foreach (object item in (IList)value) array.Add(Write(item, element));
                return array;
            }
            var node = new JsonObject();
            if (type != declared) node["__type"] = type.ToString();
            foreach (MemberInfo member in Members(type))
            {
                if (member is FieldInfo field) node[field.Name] = Write(field.GetValue(value), field.FieldType);
                else if (member is PropertyInfo property) node[property.Name] = Write(property.GetValue(value), property.PropertyType);
            }
            return node;
        }

        private static string Text(JsonNode node) => node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

        internal static object Read(JsonNode node, Type type)
        {
            if (node == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (node is JsonObject typed && typed["__type"] is JsonValue typeName)
            {
                Type stored = FindType(typeName.GetValue<string>());
                if (stored != null && stored != type && type.IsAssignableFrom(stored)) type = stored;
            }
            ES3Type custom = CustomType(type);
            if (custom != null)
            {
                MethodInfo read = custom.GetType().GetMethod(nameof(ES3Type.Read)).MakeGenericMethod(type);
                try { return read.Invoke(custom, new object[] { new ES3Reader(node.AsObject()) }); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); throw; }
            }
            if (type == typeof(string)) return Text(node);
            if (type == typeof(char)) return Text(node)[0];
            if (type == typeof(bool))
            {
                JsonValueKind kind = node.GetValueKind();
                if (kind == JsonValueKind.True || kind == JsonValueKind.False) return node.GetValue<bool>();
                if (kind == JsonValueKind.Number) return Text(node) != "0";
                return bool.Parse(Text(node));
            }
            if (type.IsEnum)
            {
                string text = Text(node);
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number)
                    ? Enum.ToObject(type, number)
                    : Enum.Parse(type, text, true);
            }
            if (IsNumeric(type))
            {
                string text = Text(node);
                object number = type == typeof(float) || type == typeof(double)
                    ? double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            if (type.IsArray)
            {
                JsonArray items = node.AsArray();
                Array array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(Read(items[i], type.GetElementType()), i);
                return array;
            }
            Type dictionaryInterface = DictionaryInterface(type);
            if (dictionaryInterface != null)
            {
                Type[] args = dictionaryInterface.GetGenericArguments();
                var dictionary = (IDictionary)Activator.CreateInstance(type.IsInterface ? typeof(Dictionary<,>).MakeGenericType(args) : type);
                foreach (JsonNode pair in node.AsArray())
                    dictionary[Read(pair["key"], args[0])] = Read(pair["value"], args[1]);
                return dictionary;
            }
            Type element = ListElement(type);
            if (element != null)
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (JsonNode item in node.AsArray()) list.Add(Read(item, element));
                return list;
            }
            JsonObject obj = node.AsObject();
            object result = Create(type);
            foreach (MemberInfo member in Members(type))
            {
                if (!obj.TryGetPropertyValue(member.Name, out JsonNode memberNode)) continue;
                if (member is FieldInfo field) field.SetValue(result, Read(memberNode, field.FieldType));
                else if (member is PropertyInfo property) property.SetValue(result, Read(memberNode, property.PropertyType));
            }
            return result;
        }

        private static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo constructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return constructor != null ? constructor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }
    }
}
