using UnityEngine;
namespace EditorExtensions
{
    /// <summary>
    /// Componentに沿ったユーティリティメソッド集
    /// </summary>
    public static class ComponentExt
    {
        /// <summary>
        /// 子オブジェクトから指定したタイプのコンポーネントを取得する
        /// </summary>
        /// <typeparam name="T">取得したいコンポーネントの型</typeparam>
        /// <param name="self"></param>
        /// <param name="component"></param>
        /// <returns>コンポーネントが見つかった場合はtrue、それ以外はfalse</returns>
        public static bool TryGetComponentInChildren<T>(this Component self, out T component)
            where T : Component
        {
            // Unity's GetComponentInChildren also checks self, not only its children.
            component = self.GetComponentInChildren<T>();
            // Unity's overloaded != also treats destroyed components as null.
            return component != null;
        }

        /// <summary>
        /// 子オブジェクトから指定したタイプのコンポーネントを取得する
        /// </summary>
        /// <typeparam name="T">取得したいコンポーネントの型</typeparam>
        /// <param name="self"></param>
        /// <param name="component">取得したコンポーネント</param>
        /// <param name="includeInactive">非アクティブ状態のオブジェクトも含めるかどうか</param>
        /// <returns>コンポーネントが見つかった場合はtrue、それ以外はfalse</returns>
        public static bool TryGetComponentInChildren<T>(this Component self, out T component, bool includeInactive)
            where T : Component
        {
            // includeInactive true also finds components on inactive child objects.
            component = self.GetComponentInChildren<T>(includeInactive);
            return component != null;
        }
    }
}
