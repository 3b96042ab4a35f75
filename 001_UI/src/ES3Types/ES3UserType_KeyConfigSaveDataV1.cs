/*
 * Converts Utility.SaveData.KeyConfigSaveDataV1 for Easy Save 3 through its public keyPath and
 * keyName members, both stored as strings. Write emits the two properties. Read builds a new
 * instance and reads property names until ReadPropertyName returns null, setting the matching
 * member and skipping any other name, so a name missing from the data leaves that member at its
 * default.
 */
using Utility.SaveData;

namespace ES3Types
{
    [UnityEngine.Scripting.Preserve]
    [ES3PropertiesAttribute(new string[]{"keyPath", "keyName"})]
	public class ES3UserType_KeyConfigSaveDataV1 : ES3Type
	{
		public static ES3Type Instance;

		public ES3UserType_KeyConfigSaveDataV1() : base(typeof(Utility.SaveData.KeyConfigSaveDataV1)){Instance = this; priority = 1;}


        public override void Write(object obj, ES3Writer writer)
        {
            var instance = (Utility.SaveData.KeyConfigSaveDataV1)obj;
            
            writer.WriteProperty("keyPath", instance.keyPath);
            writer.WriteProperty("keyName", instance.keyName);
        }

        public override object Read<T>(ES3Reader reader)
        {
            var instance = new Utility.SaveData.KeyConfigSaveDataV1();
            string propertyName;
			while((propertyName = reader.ReadPropertyName()) != null)
			{
				switch(propertyName)
				{
					
					case "keyPath":
						instance.keyPath = reader.Read<string>();
						break;
					case "keyName":
						instance.keyName = reader.Read<string>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
			return instance;
        }
	}
}
