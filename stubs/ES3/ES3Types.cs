// Replacement for Easy Save 3: ES3Type base classes (object, ScriptableObject and array types) that the game's ES3UserType_* classes derive from.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ES3Types
{
    public abstract class ES3Type
    {
        public Type type;
        public int priority = 0;

        protected ES3Type(Type type)
        {
            this.type = type;
        }

        public abstract void Write(object obj, ES3Writer writer);
        public abstract object Read<T>(ES3Reader reader);

        // Writes a whole value: an object record around Write's properties.
        internal virtual void WriteValue(object obj, ES3Writer writer)
        {
            writer.Json.WriteStartObject();
            Write(obj, writer);
            writer.Json.WriteEndObject();
        }

        // Reads a whole value; the JSON reader stands on the value's first token and is left on its last.
        internal virtual object ReadValue<T>(ES3Reader parent)
        {
            if (parent.Json.TokenType == JsonToken.Null) return null;
            if (parent.Json.TokenType != JsonToken.StartObject)
                throw new FormatException($"Expected an object for {type}, found {parent.Json.TokenType}.");
            var reader = parent.Nested();
            object result = Read<T>(reader);
            reader.FinishObject();
            return result;
        }
    }

    public abstract class ES3ObjectType : ES3Type
    {
        protected ES3ObjectType(Type type) : base(type) { }

        protected abstract void WriteObject(object obj, ES3Writer writer);
        protected abstract void ReadObject<T>(ES3Reader reader, object obj);

        protected virtual object ReadObject<T>(ES3Reader reader)
        {
            object instance = Activator.CreateInstance(type, true);
            ReadObject<T>(reader, instance);
            return instance;
        }

        public override void Write(object obj, ES3Writer writer) => WriteObject(obj, writer);
        public override object Read<T>(ES3Reader reader) => ReadObject<T>(reader);
    }

    public abstract class ES3ScriptableObjectType : ES3Type
    {
        protected ES3ScriptableObjectType(Type type) : base(type) { }

        protected abstract void WriteScriptableObject(object obj, ES3Writer writer);
        protected abstract void ReadScriptableObject<T>(ES3Reader reader, object obj);

        public override void Write(object obj, ES3Writer writer) => WriteScriptableObject(obj, writer);

        public override object Read<T>(ES3Reader reader)
        {
            object instance = UnityEngine.ScriptableObject.CreateInstance(type);
            ReadScriptableObject<T>(reader, instance);
            return instance;
        }
    }

    public class ES3ArrayType : ES3Type
    {
        private readonly ES3Type elementType;

        public ES3ArrayType(Type type, ES3Type elementType) : base(type)
        {
            this.elementType = elementType;
        }

        private Type ElementClrType => type.IsArray ? type.GetElementType() : elementType?.type ?? typeof(object);

        public override void Write(object obj, ES3Writer writer)
        {
            foreach (object item in (IEnumerable)obj)
                writer.WriteValue(item, ElementClrType, elementType);
        }

        public override object Read<T>(ES3Reader reader)
        {
            var items = new List<object>();
            while (reader.Json.Read() && reader.Json.TokenType != JsonToken.EndArray)
                items.Add(reader.ReadCurrent(ElementClrType, elementType));
            Array array = Array.CreateInstance(ElementClrType, items.Count);
            for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
            return array;
        }

        internal override void WriteValue(object obj, ES3Writer writer)
        {
            writer.Json.WriteStartArray();
            Write(obj, writer);
            writer.Json.WriteEndArray();
        }

        internal override object ReadValue<T>(ES3Reader parent)
        {
            if (parent.Json.TokenType == JsonToken.Null) return null;
            if (parent.Json.TokenType != JsonToken.StartArray)
                throw new FormatException($"Expected an array for {type}, found {parent.Json.TokenType}.");
            return Read<T>(parent);
        }
    }
}
