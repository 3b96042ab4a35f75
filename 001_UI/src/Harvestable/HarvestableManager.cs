/*
 * Handles one harvestable map object's state and how it reacts to attacks. The constructor first
 * builds a HarvestablePropertyKeeper from the parameters and pivot, and then a
 * HarvestableResourceProducer that shares that keeper. GotAttack passes each hit to the producer's
 * AttackOnce and returns its tuple unchanged.
 */
using Harvestable.HarvestableManagerHelper;
using Map.Directions;
using Map.MapObjects.IOPort;
using Sounds;
using UnityEngine;

namespace Harvestable
{
	/// <summary>
	/// HarvestableObject and SafeObject for Managing
	/// </summary>
	public class HarvestableManager
	{
		private readonly HarvestablePropertyKeeper _harvestablePropertyKeeper;
		private readonly HarvestableResourceProducer _harvestableResourceProducer;
		
		public HarvestablePropertyKeeper GetPropertyKeeper() => _harvestablePropertyKeeper;
		
		public HarvestableManager(GameObject pivot,IOPorts ioPorts,HarvestableParameters p)
		{
			_harvestablePropertyKeeper = new HarvestablePropertyKeeper(p, pivot);

			// GetComponent returns null when the pivot has no HarvestableSEPlayer, and that null
			// is passed to the producer as it is.
			HarvestableSEPlayer sePlayer = pivot.GetComponent<HarvestableSEPlayer>();

			//Setup Producer
			_harvestableResourceProducer = new(_harvestablePropertyKeeper, ioPorts, sePlayer);
		}

		///One time Damage
		public (float, int) GotAttack(Direction4 dir, float damage) =>
			_harvestableResourceProducer.AttackOnce(dir, damage);
		
		public HarvestableResourceProducer GetResourceProducer() => _harvestableResourceProducer;
	}
}
