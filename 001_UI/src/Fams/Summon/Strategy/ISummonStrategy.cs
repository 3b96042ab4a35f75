using Cysharp.Threading.Tasks;
using UnityEngine;
using Map.Directions;
using Map.MapObjects.PureClass;

namespace Fams.Summon.Strategy
{
    /// <summary>
    /// 召喚戦略インターフェース
    /// </summary>
    public interface ISummonStrategy
    {
        /// <summary>
        /// Famのアドレスからロード
        /// </summary>
        UniTask<GameObject> LoadFam(string address);
        
        /// <summary>
        /// プレビュー用アドレスのロード
        /// </summary>
        UniTask<GameObject> LoadPreview(string address);

        /// <summary>
        /// Famを召喚
        /// </summary>
        /// <returns>生成されたFamObject（失敗時はnull）</returns>
        UniTask<FamObject> ExecuteSummonAsync(UI.Cursor.CursorHitChecker cursorHitChecker,
            EditIfFamAdd.FamType famType,
            Direction4 placementDirection);
            
        /// <summary>
        /// 事前ロード済みのFam本体プレハブを取得
        /// </summary>
        GameObject GetFamPrefab();

        /// <summary>
        /// 事前ロード済みのプレビュープレハブを取得
        /// </summary>
        GameObject GetPreviewPrefab();
    }
}
