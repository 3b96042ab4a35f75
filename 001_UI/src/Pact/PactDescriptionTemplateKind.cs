using GameState;
using PactConstants;
using Scene;

namespace Pact
{
    /// <summary> 契約説明文テンプレートの種類を表す。 </summary>
    public enum PactDescriptionTemplateKind
    {
        /// <summary> プレーンなテキストのみの説明文 </summary>
        DescOnlyText,
        /// <summary> レシピを挿入して生成する説明文 </summary>
        DescRecipe
    }
}
