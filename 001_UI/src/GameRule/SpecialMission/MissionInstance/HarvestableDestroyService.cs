/*
 * Removes a placed harvestable object in a fixed order: the explosion effect plays first, then the
 * pivot is destroyed, with or without unsummoning workers. A null target or pivot returns false
 * and does nothing.
 */
using Map.MapObjects.PureClass;

namespace GameRule.SpecialMission.MissionInstance
{
    /// <summary>
    /// 実体化済みの採取オブジェクトを爆発演出付きで撤去する。
    /// データ構築と失敗時の返却は所有側が責任を持ち、この service は単一撤去手順に限定する。
    /// </summary>
    public sealed class HarvestableDestroyService
    {
        public bool DestroyWithExplosion(HarvestableObject target, bool unsummonWorkers)
        {
            if (target?.pivot == null) return false;

            // An object without an effect executor is still destroyed, just without the animation.
            target.GetEffectExecutor()?.ExplosionAnimation();
            if (unsummonWorkers)
            {
                target.DestroyPivotWithUnSummon();
            }
            else
            {
                target.DestroyPivot();
            }

            return true;
        }
    }
}
