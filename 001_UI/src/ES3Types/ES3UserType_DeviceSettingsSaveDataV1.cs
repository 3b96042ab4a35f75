/*
 * Teaches Easy Save 3 how to store DeviceSettingsSaveDataV1. WriteObject writes seven named
 * properties, and ReadObject reads them back by name. The constructor stores itself in the static
 * Instance field and sets priority to 1. Loading a fresh object goes through the two-argument
 * ReadObject, which walks only the keys present in the saved data, so an absent key leaves its
 * field as the new object holds it.
 */
using System;
using ES3Internal;
using UnityEngine.Scripting;
using ES3Types;
using UnityEngine;
using Utility;
using Utility.SaveData;

namespace ES3Types
{
	/// <summary>
	/// Preserve keeps Unity's managed code stripping from removing this class in builds.
	/// </summary>
	[UnityEngine.Scripting.Preserve]
	[ES3PropertiesAttribute("screenMode", "usingDisplayIndex", "useNativeResolution", "screenResolutionWidth", "screenResolutionHeight", "screenAspectRatio", "famTimeScaleLimit")]
	public class ES3UserType_DeviceSettingsSaveDataV1 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_DeviceSettingsSaveDataV1() : base(typeof(Utility.SaveData.DeviceSettingsSaveDataV1))
		{ Instance = this; priority = 1; }

		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.DeviceSettingsSaveDataV1)obj;
			
			// Key strings here must match the case labels in ReadObject exactly, because a renamed
			// key would be skipped on load.
			writer.WriteProperty("screenMode", instance.screenMode);
			writer.WriteProperty("usingDisplayIndex", instance.usingDisplayIndex);
			writer.WriteProperty("useNativeResolution", instance.useNativeResolution);
			writer.WriteProperty("screenResolutionWidth", instance.screenResolutionWidth);
			writer.WriteProperty("screenResolutionHeight", instance.screenResolutionHeight);
			writer.WriteProperty("screenAspectRatio", instance.screenAspectRatio);
			writer.WriteProperty("famTimeScaleLimit", instance.famTimeScaleLimit);
		}

		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.DeviceSettingsSaveDataV1)obj;
			foreach(string propertyName in reader.Properties)
			{
				switch(propertyName)
				{
					
					case "screenMode":
						// Each Read<T> type must match the type written in WriteObject, for
						// example FullScreenMode for screenMode.
						instance.screenMode = reader.Read<UnityEngine.FullScreenMode>();
						break;
					case "usingDisplayIndex":
						instance.usingDisplayIndex = reader.Read<System.Int32>();
						break;
					case "useNativeResolution":
						instance.useNativeResolution = reader.Read<System.Boolean>();
						break;
					case "screenResolutionWidth":
						instance.screenResolutionWidth = reader.Read<System.Int32>();
						break;
					case "screenResolutionHeight":
						instance.screenResolutionHeight = reader.Read<System.Int32>();
						break;
					case "screenAspectRatio":
						instance.screenAspectRatio = reader.Read<Utility.ScreenAspectRatioMode>();
						break;
					case "famTimeScaleLimit":
						instance.famTimeScaleLimit = reader.Read<System.Single>();
						break;
					// Unrecognized keys are skipped rather than failing the load.
					default:
						reader.Skip();
						break;
				}
			}
		}

		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.DeviceSettingsSaveDataV1();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}
}
