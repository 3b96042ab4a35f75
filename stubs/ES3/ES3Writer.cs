// Replacement for Easy Save 3: ES3Writer (writes named properties and private fields as JSON; registered ES3Types write their own values).
using System;
using ES3Internal;
using ES3Types;
using Newtonsoft.Json;

public class ES3Writer
{
    internal readonly JsonWriter Json;
    internal readonly ES3Settings Settings;

    internal ES3Writer(JsonWriter json, ES3Settings settings)
    {
        Json = json;
        Settings = settings ?? new ES3Settings();
    }

    public void WriteProperty(string name, object value)
    {
        Json.WritePropertyName(name);
        WriteValue(value, value?.GetType() ?? typeof(object));
    }

    public void WritePrivateField(string name, object objectContainingField)
    {
        if (objectContainingField == null) throw new ArgumentNullException(nameof(objectContainingField));
        var field = ES3TypeMgr.FindField(objectContainingField.GetType(), name)
            ?? throw new MissingFieldException(objectContainingField.GetType().FullName, name);
        WriteProperty(name, field.GetValue(objectContainingField));
    }

    internal void WriteValue(object value, Type declaredType, ES3Type es3Type = null)
    {
        if (value == null)
        {
            Json.WriteNull();
            return;
        }
        es3Type ??= ES3TypeMgr.GetES3Type(value.GetType());
        if (es3Type != null)
            es3Type.WriteValue(value, this);
        else
            ES3TypeMgr.Serializer.Serialize(Json, value, declaredType);
    }
}
