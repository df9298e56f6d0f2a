/*
 * Custom Easy Save 3 types store an Attribute or Capability as its id string alone. On load they
 * look the id up with GetById, so a loaded value is the same shared static instance rather than a
 * new object.
 */
using ES3Types;

namespace LevelDown.Core
{
    public class ES3Type_Attribute : ES3Type
    {
        public static ES3Type Instance;

        public ES3Type_Attribute() : base(typeof(Attribute))
        {
            // The most recently constructed instance is kept in the static Instance field.
            Instance = this;
        }

        public override object Read<T>(ES3Reader reader)
        {
            string id = reader.Read<string>("id");

            return Attribute.GetById(id);
        }

        public override void Write(object obj, ES3Writer writer)
        {
            Attribute attribute = (Attribute) obj;
            writer.Write<string>("id", attribute.Id);
        }
    }

    public class ES3Type_Capability : ES3Type
    {
        public static ES3Type Instance;

        public ES3Type_Capability() : base(typeof(Capability))
        {
            Instance = this;
        }

        public override object Read<T>(ES3Reader reader)
        {
            string id = reader.Read<string>("id");

            return Capability.GetById(id);
        }

        public override void Write(object obj, ES3Writer writer)
        {
            Capability capability = (Capability) obj;
            writer.Write<string>("id", capability.Id);
        }
    }
}
