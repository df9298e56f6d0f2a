// Stand-in for Easy Save 3 (ES3Types namespace): written from the plug-in's calls; not Easy Save's code.
using System;
using System.Text.Json.Nodes;
using ES3Internal;

namespace ES3Types
{
    public abstract class ES3Type
    {
        public Type type;

        protected ES3Type(Type type)
        {
            this.type = type;
        }

        public abstract void Write(object obj, ES3Writer writer);
        public abstract object Read<T>(ES3Reader reader);
    }

    public class ES3Writer
    {
        internal readonly JsonObject Node = new JsonObject();

        public void Write<T>(string name, T value)
        {
            Node[name] = Serializer.Write(value, typeof(T));
        }
    }

    public class ES3Reader
    {
        private readonly JsonObject _node;

        internal ES3Reader(JsonObject node)
        {
            _node = node;
        }

        public T Read<T>(string name)
        {
            if (!_node.TryGetPropertyValue(name, out JsonNode value)) throw new FormatException($"Property \"{name}\" is missing");
            return (T)Serializer.Read(value, typeof(T));
        }
    }
}
