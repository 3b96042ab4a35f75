// Replacement for Easy Save 3: ES3Reader (walks a JSON object's properties in file order; values go through registered ES3Types or Newtonsoft).
using System;
using System.Collections.Generic;
using System.IO;
using ES3Internal;
using ES3Types;
using Newtonsoft.Json;

public class ES3Reader
{
    internal readonly JsonReader Json;
    internal readonly ES3Settings Settings;
    private int objectDepth = -1;
    private bool finished;

    internal ES3Reader(JsonReader json, ES3Settings settings)
    {
        Json = json;
        Settings = settings ?? new ES3Settings();
    }

    // A reader for the object whose StartObject the JSON reader stands on.
    internal ES3Reader Nested() => new ES3Reader(Json, Settings) { objectDepth = Json.Depth };

    public IEnumerable<string> Properties
    {
        get
        {
            string name;
            while ((name = ReadPropertyName()) != null)
                yield return name;
        }
    }

    public string ReadPropertyName()
    {
        if (finished) return null;
        if (!Json.Read()) throw new EndOfStreamException("ES3 data ended inside an object.");
        if (Json.TokenType == JsonToken.PropertyName) return (string)Json.Value;
        if (Json.TokenType == JsonToken.EndObject && Json.Depth == objectDepth)
        {
            finished = true;
            return null;
        }
        throw new FormatException($"Expected a property name in ES3 data, found {Json.TokenType}.");
    }

    public T Read<T>()
    {
        MoveToValue();
        return ReadCurrent<T>();
    }

    public void Skip()
    {
        MoveToValue();
        Json.Skip();
    }

    public object SetPrivateField(string name, object value, object objectContainingField)
    {
        if (objectContainingField == null) throw new ArgumentNullException(nameof(objectContainingField));
        var field = ES3TypeMgr.FindField(objectContainingField.GetType(), name)
            ?? throw new MissingFieldException(objectContainingField.GetType().FullName, name);
        field.SetValue(objectContainingField, value);
        return objectContainingField;
    }

    private void MoveToValue()
    {
        if (!Json.Read()) throw new EndOfStreamException("ES3 data ended before a value.");
        if (Json.TokenType == JsonToken.EndObject || Json.TokenType == JsonToken.EndArray || Json.TokenType == JsonToken.PropertyName)
            throw new FormatException($"Expected a value in ES3 data, found {Json.TokenType}.");
    }

    internal T ReadCurrent<T>()
    {
        object value = ReadCurrent(typeof(T), null);
        return value == null ? default : (T)value;
    }

    internal object ReadCurrent(Type type, ES3Type es3Type)
    {
        es3Type ??= ES3TypeMgr.GetES3Type(type);
        if (es3Type != null)
            return es3Type.ReadValue<object>(this);
        return ES3TypeMgr.Serializer.Deserialize(Json, type);
    }

    // Consumes whatever the ES3Type left unread of the current object, up to its EndObject.
    internal void FinishObject()
    {
        while (!finished)
        {
            if (!Json.Read()) throw new EndOfStreamException("ES3 data ended inside an object.");
            if (Json.TokenType == JsonToken.EndObject && Json.Depth == objectDepth) finished = true;
            else Json.Skip();
        }
    }
}
