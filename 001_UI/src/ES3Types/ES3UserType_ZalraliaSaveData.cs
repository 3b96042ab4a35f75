/*
 * Registers Utility.SaveData.ZalraliaSaveData with Easy Save 3 as a type with no stored
 * properties. The attribute list is empty, writing emits nothing, and loading builds a fresh
 * instance through the parameterless constructor. ES3UserType_ZalraliaSaveDataArray handles
 * ZalraliaSaveData[] through the element converter's Instance.
 */
using Utility.SaveData;

namespace ES3Types
{
    [UnityEngine.Scripting.Preserve]
    [ES3PropertiesAttribute(new string[]{})]
	public class ES3UserType_ZalraliaSaveData : ES3ObjectType
	{
		public static ES3Type Instance;

		public ES3UserType_ZalraliaSaveData() : base(typeof(Utility.SaveData.ZalraliaSaveData)){Instance = this; priority = 1;}


		protected override void WriteObject(object obj, ES3Writer writer)
		{
			// The cast only checks that obj is a ZalraliaSaveData and throws InvalidCastException
			// otherwise. No property is written after it.
			var instance = (Utility.SaveData.ZalraliaSaveData)obj;

		}

		// Every property found, such as one from an older layout, is skipped, so loading only
		// yields a new, default ZalraliaSaveData.
		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.ZalraliaSaveData)obj;
			foreach(string propertyName in reader.Properties)
			{
				switch(propertyName)
				{
					
					default:
						reader.Skip();
						break;
				}
			}
		}

		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.ZalraliaSaveData();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}


	public class ES3UserType_ZalraliaSaveDataArray : ES3ArrayType
	{
		public static ES3Type Instance;

		public ES3UserType_ZalraliaSaveDataArray() : base(typeof(Utility.SaveData.ZalraliaSaveData[]), ES3UserType_ZalraliaSaveData.Instance)
		{
			Instance = this;
		}
	}
}
