/*
 * Lets Easy Save 3 store a UnityEngine.Localization.Locale, which is a ScriptableObject, by
 * writing six of its private fields and setting them back by name on load. Writing and reading use
 * the same field names, and each read case uses the type that field is written as.
 * ES3UserType_LocaleArray covers Locale[] by reusing the element converter's static Instance, so
 * that converter must be constructed first.
 */
using UnityEngine.Localization;

namespace ES3Types
{
    [UnityEngine.Scripting.Preserve]
    [ES3PropertiesAttribute(new string[]{"m_Identifier", "m_Metadata", "m_LocaleName", "m_CustomFormatCultureCode", "m_UseCustomFormatter", "m_SortOrder"})]
	public class ES3UserType_Locale : ES3ScriptableObjectType
	{
		public static ES3Type Instance;

		public ES3UserType_Locale() : base(typeof(UnityEngine.Localization.Locale)){Instance = this; priority = 1;}


		protected override void WriteScriptableObject(object obj, ES3Writer writer)
		{
			var instance = (UnityEngine.Localization.Locale)obj;

			writer.WritePrivateField("m_Identifier", instance);
			writer.WritePrivateField("m_Metadata", instance);
			writer.WritePrivateField("m_LocaleName", instance);
			writer.WritePrivateField("m_CustomFormatCultureCode", instance);
			writer.WritePrivateField("m_UseCustomFormatter", instance);
			writer.WritePrivateField("m_SortOrder", instance);
		}

		// Fills a Locale that already exists. Creating the object is left to
		// ES3ScriptableObjectType, since this class only overrides the read into a given instance.
		// Properties absent from the data leave the Locale's fields as they were, and unknown
		// names are skipped.
		protected override void ReadScriptableObject<T>(ES3Reader reader, object obj)
		{
			var instance = (UnityEngine.Localization.Locale)obj;
			foreach(var propertyName in reader.Properties)
			{
				switch(propertyName)
				{
					
					case "m_Identifier":
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_Identifier", reader.Read<UnityEngine.Localization.LocaleIdentifier>(), instance);
						break;
					case "m_Metadata":
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_Metadata", reader.Read<UnityEngine.Localization.Metadata.MetadataCollection>(), instance);
						break;
					case "m_LocaleName":
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_LocaleName", reader.Read<System.String>(), instance);
						break;
					case "m_CustomFormatCultureCode":
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_CustomFormatCultureCode", reader.Read<System.String>(), instance);
						break;
					case "m_UseCustomFormatter":
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_UseCustomFormatter", reader.Read<System.Boolean>(), instance);
						break;
					case "m_SortOrder":
						// m_SortOrder is read as a UInt16, which must stay the same as the field's
						// type for the value to come back as it was written.
						instance = (UnityEngine.Localization.Locale)reader.SetPrivateField("m_SortOrder", reader.Read<System.UInt16>(), instance);
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}
	}


	public class ES3UserType_LocaleArray : ES3ArrayType
	{
		public static ES3Type Instance;

		public ES3UserType_LocaleArray() : base(typeof(UnityEngine.Localization.Locale[]), ES3UserType_Locale.Instance)
		{
			Instance = this;
		}
	}
}
