using Map.MapObjects;
using UnityEngine;
namespace Map.MapObjects.PureClass
{
    /// <summary>
    /// PureClass化されていないMonoクラスなどから、ファクトリーを介して実体化する型のインターフェース
    /// </summary>
    public interface IMapObjectFactory
    {
        /// <summary>
        /// 実体化させるメソッド
        /// </summary>
        MapObject Create(GameObject instance);
    }
}
