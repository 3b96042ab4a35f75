/*
 * Teaches Easy Save 3 to store DeviceSettingsSaveDataV2, which carries the V1 settings plus
 * vSyncCount and targetFrameRate, nine properties in all. WriteObject writes each value under a
 * name, and ReadObject switches on the names found in the saved data, so their order does not
 * matter and unknown names are skipped. The constructor sets the static Instance to itself and
 * priority to 1. ReadObject without an object builds a new instance and fills it through the other
 * overload.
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
	[ES3PropertiesAttribute("screenMode", "usingDisplayIndex", "useNativeResolution", "screenResolutionWidth", "screenResolutionHeight", "screenAspectRatio", "famTimeScaleLimit", "vSyncCount", "targetFrameRate")]
	public class ES3UserType_DeviceSettingsSaveDataV2 : ES3ObjectType
	{
		public static ES3Type Instance = null;

		public ES3UserType_DeviceSettingsSaveDataV2() : base(typeof(Utility.SaveData.DeviceSettingsSaveDataV2))
		{ Instance = this; priority = 1; }

		protected override void WriteObject(object obj, ES3Writer writer)
		{
			var instance = (Utility.SaveData.DeviceSettingsSaveDataV2)obj;
			
			writer.WriteProperty("screenMode", instance.screenMode);
			writer.WriteProperty("usingDisplayIndex", instance.usingDisplayIndex);
			writer.WriteProperty("useNativeResolution", instance.useNativeResolution);
			writer.WriteProperty("screenResolutionWidth", instance.screenResolutionWidth);
			writer.WriteProperty("screenResolutionHeight", instance.screenResolutionHeight);
			writer.WriteProperty("screenAspectRatio", instance.screenAspectRatio);
			writer.WriteProperty("famTimeScaleLimit", instance.famTimeScaleLimit);
			// These two keys extend the V1 layout. Saved data that lacks them still loads, with
			// both fields left as the new object holds them.
			writer.WriteProperty("vSyncCount", instance.vSyncCount);
			writer.WriteProperty("targetFrameRate", instance.targetFrameRate);
		}

		protected override void ReadObject<T>(ES3Reader reader, object obj)
		{
			var instance = (Utility.SaveData.DeviceSettingsSaveDataV2)obj;
			// The key strings in the cases must match those written above exactly, or the value is
			// skipped on load.
			foreach(string propertyName in reader.Properties)
			{
				switch(propertyName)
				{
					
					case "screenMode":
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
					case "vSyncCount":
						instance.vSyncCount = reader.Read<System.Int32>();
						break;
					case "targetFrameRate":
						instance.targetFrameRate = reader.Read<System.Int32>();
						break;
					default:
						reader.Skip();
						break;
				}
			}
		}

		protected override object ReadObject<T>(ES3Reader reader)
		{
			var instance = new Utility.SaveData.DeviceSettingsSaveDataV2();
			ReadObject<T>(reader, instance);
			return instance;
		}
	}
}
