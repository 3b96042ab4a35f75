using System.Collections.Generic;

namespace Tax
{
    /// <summary> Tax説明文にスロット値を埋め込むための契約 </summary>
    public interface ITaxDescriptionValueProvider
    {
        /// <summary>登録順のプレースホルダー。保存キーではない。</summary>
        IReadOnlyList<string> DescriptionValuePlaceholders { get; }
        
        /// <summary> 現在値の表示文字列 </summary>
        string GetDescriptionValueText(string placeholder, int slotIndex);
    }
}
