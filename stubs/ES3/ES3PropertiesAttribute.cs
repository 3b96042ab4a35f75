// Replacement for Easy Save 3: ES3PropertiesAttribute (names the members a generated ES3Type saves).
using System;

[AttributeUsage(AttributeTargets.Class)]
public class ES3PropertiesAttribute : Attribute
{
    public readonly string[] members;

    public ES3PropertiesAttribute(params string[] members)
    {
        this.members = members ?? Array.Empty<string>();
    }
}
