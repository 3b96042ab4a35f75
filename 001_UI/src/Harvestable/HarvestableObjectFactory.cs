/*
 * Creates the map object for one harvestable type. The factory is bound to a type, a converter and
 * a conveyor manager. Create looks up that type's configuration in HarvestableDB and packs it,
 * together with the given GameObject, into HarvestableObjectArgs. It returns a SafeObject for
 * types the database marks as safe and a HarvestableObject for all other types.
 */
using Harvestable.HarvestableManagerHelper;
using Map.MapObjects.PureClass;
using UnityEngine;
using Map.FieldItem;
using Pact.Pacts.WandPacts;

namespace  Harvestable
{
	/// <summary>
	/// The structure used to create a harvest object
	/// </summary>
	public readonly struct HarvestableObjectArgs
	{
		public HarvestableObjectArgs(
			HarvestableType type,
			string name,
			GameObject pivot,
			HarvestableParameters parameters,
			ConveyorTransportManager conveyorTransportManager,
			HarvestableConverter harvestableConverter)
		{
			Type = type;
			Name = name;
			Pivot = pivot;
			Parameters = parameters;
			this.conveyorTransportManager = conveyorTransportManager;
			this.HarvestableConverter = harvestableConverter;
		}
		
		public HarvestableType Type { get; }            //種類 
		public string Name { get; }
		public GameObject Pivot { get; }                //ゲームオブジェクト
		public HarvestableParameters Parameters { get; }//パラメータ
		public ConveyorTransportManager conveyorTransportManager { get; }//ベルトコンベアを管理
		public HarvestableConverter HarvestableConverter { get; }      //払い拡張機能のやつ
	}

	public class HarvestableObjectFactory : IMapObjectFactory
	{
		private readonly HarvestableType _type;

		private readonly ConveyorTransportManager _conveyorTransportManager;

		private readonly HarvestableConverter _converter;

		public HarvestableObjectFactory(
			HarvestableType type,
			HarvestableConverter converter,
			ConveyorTransportManager conveyorTransportManager)
		{
			_type = type;
			_converter = converter;
			_conveyorTransportManager = conveyorTransportManager;
		}
		
		//石や木などの収穫オブジェクトを作る
		public MapObject Create(GameObject instance)
		{
			// The configuration is read from the database on each Create call. Every object gets
			// the HarvestableParameters that the config returns at that moment.
			HarvestableConfig config = HarvestableDB.Instance.Configs[_type];

			// 安定したキーとして type を利用する。
			HarvestableObjectArgs args = new (_type, _type.ToString(), instance, config.HarvestableParameters,_conveyorTransportManager,_converter);

			if (!HarvestableDB.IsTypeSafe(_type)) 
				return new HarvestableObject(args);

			return new SafeObject(args);
		}
	}
}
