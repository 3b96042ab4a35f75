/*
 * IsProduct reads the build content policy's product-content flag on each access.
 */
namespace BaseSystem
{
    /// <summary>製品版の内容を含むビルドかどうか。</summary>
    public static class ProductMode
    {
        public static bool IsProduct => BuildContentPolicy.IncludesProductContent;
    }
}
