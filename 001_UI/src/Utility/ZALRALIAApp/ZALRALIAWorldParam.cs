using UnityEngine;

namespace Utility.ZALRALIAApp
{
	public static class ZALRALIAWorldParam
	{
		//世界地図用のカメラ移動系パラメータ
		public static readonly string LAYER_TERRAIN = "Terrain";

		public const float WorldEuler = 60f;
		public const float OneUnit = 0.1f;

		public const int RefreshRate = 1;

		//オーディオのパラメータ
		public const float SEMaxDistance = 40f;
		public const float SEMinDistance = 10f;

		public const float ReverbZoneMix = 0.4f;

        //ハーベスタブル判定用のタグ
        public const string HarvestableTag = "Harvestable";
        public const string GroundTag = "Plane";

		public static void SetWorldEuler(Transform t)
		{
			var originQuaternion = t.rotation;

			// The quaternion's Euler angles for y and z are kept, and they
			// are passed to Quaternion.Euler as degrees.
			t.rotation = Quaternion.Euler(WorldEuler, originQuaternion.eulerAngles.y, originQuaternion.eulerAngles.z);  // ワールド空間上での回転を表す
		}

		/// <summary>
		/// カメラの向き変更を俯瞰視点に変更します。
		/// <param name="t">向きを変更する対象</param>
		/// <param name="height">ワープゲートの高さ</param>
		public static void SetEulerWithPositionOffset(Transform t, float height)
		{
			var originPos = t.position;

			// Pulls the object back along z by height × tan(60°); a height of 10 gives about 17.3
			// units.
			var cameraHeightOffset = height * Mathf.Tan(WorldEuler * Mathf.Deg2Rad);
			t.position = new Vector3 (originPos.x, originPos.y, originPos.z - cameraHeightOffset);
			
			SetWorldEuler(t);
		}

		/// <summary>
		/// カメラの水平方向のズレを俯瞰視点用に修正します。
		/// <param name="t">向きを変更する対象</param>
		public static void LayByEuler(Transform t)
		{
			//下に倒す
			t.Rotate(Vector3.right, WorldEuler);
		}

		/// <summary>
		/// カメラの水平方向のズレを魔王遠望用に修正します。
		/// <param name="t">向きを変更する対象</param>
		public static void RiftByEuler(Transform t)
		{
			//上に倒す
			t.Rotate(Vector3.right, -WorldEuler);
		}
	}
}
