using UnityEngine;
using ObservableCollections;
using R3;

namespace Items
{
    /// <summary>
    /// 値と個数の記録用IF
    /// </summary>
    public interface IValueCountRecorder
    {
        /// <summary>
        /// 記録されている個数を参照
        /// </summary>
        /// <param name="key">タグのランタイム名</param>
        /// <returns>見つかった値</returns>
        int GetCount(string key);
        
        /// <summary>
        /// 記録に追加
        /// </summary>
        /// <param name="valueCount">記録する値と個数</param>
        bool AddRecord(ValueCountSettings.ValueCount valueCount);

        /// <summary>
        /// 記録から消費
        /// </summary>
        /// <param name="valueCount">消費する値と個数</param>
        bool TryConsume(ValueCountSettings.ValueCount valueCount);
    }
}
