using UnityEngine;

namespace Animator.Harvestable
{
    /// <summary>
    /// 収穫エフェクトの種類。
    /// </summary>
    public enum HarvestEffectType
    {
        /// <summary>エネルギー集まり</summary>
        Charge,
        /// <summary>煙吹き出し</summary>
        Smoke,
        /// <summary>ファイヤーボール</summary>
        Fireball,
        /// <summary>爆発</summary>
        Explosion,
    }
}
