/*
 * Turns the order master CSV into OrderTemplate objects. Load fetches a TextAsset by Addressables
 * address and passes its text to Parse. Parse skips the header and blank lines and hands each
 * row's comma-split columns to ParseLine. ParseLine requires Orderer, Level and ChosenRate, then
 * adds at most one demand and one reward through ParseValueCount. A row that throws is reported
 * with its line number and dropped, while later rows still parse. Quoted commas are not supported.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using BaseSystem;
using Items;
using Items.Orders.OrderMasterData;
using Items.ValueCountSettings;
using UnityEngine;

namespace AddressableSystems
{
    /// <summary>
    /// OrderMaster CSV (Addressables 経由で取得した TextAsset)
    /// をパースして OrderTemplate のリストを生成するローダー。
    ///
    /// 期待する CSV フォーマット (1 行 = 1 OrderTemplate, 先頭行はヘッダ):
    ///
    ///   Orderer,Level,Demand1Type,Demand1Key,Demand1Count,
    ///         Reward1Type,Reward1Key,Reward1Count,ChosenRate
    ///
    ///   Sample: Station_Relais,1,Tag,clothes,1,Item,1,3,100
    ///
    /// Type 列は "Tag" または "Item" のどちらか。
    /// ChosenRate はオーダーの重み付き振り分けに利用する値。
    /// </summary>
    public static class OrderCsvLoader
    {
        /// <summary>Demand の先頭 ValueCount が始まる列 (0-based)</summary>
        private const int DEMAND_BASE_COL = 2;

        /// <summary>Reward の先頭 ValueCount が始まる列 (0-based)</summary>
        private const int REWARD_BASE_COL = 5;

        /// <summary>ChosenRate が出現する列 (0-based)</summary>
        private const int CHOSEN_RATE_COL = 8;

        /// <summary>
        /// Addressables から TextAsset をロードし CSV をパースして返す。
        /// 各行の演算に失敗した場合は Debug.LogError を呼んで失敗行をスキップする。
        /// </summary>
        /// <param name="address">Addressables に登録されているアドレス名</param>
        public static async UniTask<List<OrderTemplate>> Load(string address = "OrderMaster")
        {
            var textAsset = await AddressablesLoader.LoadAssetAsync<TextAsset>(address);

            // A missing asset returns null rather than an empty list, so callers can tell no file
            // apart from a file with no valid rows.
            if (textAsset is null)
            {
                Debug.LogError($"[OrderCsvLoader] CSV not found : {address}");
                return null;
            }

            // Debug.LogError serves as the row error sink, so bad rows show in the console while
            // the good ones are still returned.
            return Parse(textAsset.text, Debug.LogError);
        }

        /// <summary>
        /// CSV 文字列を OrderTemplate リストにパースする。
        /// Demand / Reward の要素数は行ごとに可変扱い
        /// (空の Type 列が出てきたら以降の列セットは省略してよい)。
        /// </summary>
        /// <param name="csvText">CSV 本体の文字列</param>
        /// <param name="onParseError">行単位の演算失敗メッセージを受け取るコールバック</param>
        internal static List<OrderTemplate> Parse(string csvText, Action<string> onParseError)
        {
            if (csvText == null)
            {
                throw new ArgumentNullException(nameof(csvText));
            }

            // A null callback becomes a no-op, so row errors are then dropped silently instead of
            // throwing inside the catch block.
            onParseError ??= static _ => { };

            var templates = new List<OrderTemplate>();

            // CRLF対応: Split('\n') のあと各行末の \r は lines[i].Trim() で除去される。
            var lines = csvText.Split('\n');

            // 1 行目はヘッダなのでスキップ
            for (int i = 1; i < lines.Length; i++)
            {
                var line = lines[i].Trim();

                // Whitespace-only lines, including the empty element after a trailing newline, are
                // skipped without an error.
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var cols = line.Split(',');

                try
                {
                    var template = ParseLine(cols);

                    if (template != null)
                    {
                        templates.Add(template);
                    }
                }
                catch (Exception e)
                {
                    onParseError($"[OrderCsvLoader] line {i + 1} parse error : {e.Message}");
                }
            }

            return templates;
        }

        /// <summary>CSV の 1 行を OrderTemplate にパースする。</summary>
        static OrderTemplate ParseLine(string[] cols)
        {
            // Orderer + Level だけは必須
            if (cols.Length < 2)
            {
                throw new Exception("列数が不足しています (Orderer, Level がありません)。");
            }

            // Initializers run left to right, so a bad Orderer or Level throws before ChosenRate
            // is checked, and Enum.Parse here is case-sensitive. The sample row
            // 'Station_Relais,1,Tag,clothes,1,Item,1,3,100' yields orderer Station_Relais, level
            // 1, chosenRate 100, demand TagCount('clothes', 1) and reward ItemCount('1', 3).
            var template = new OrderTemplate
            {
                orderer    = (Patron)Enum.Parse(typeof(Patron), cols[0].Trim()),
                level      = int.Parse(cols[1].Trim()),
                chosenRate = ParseChosenRate(cols),
            };

            // Demand1 (col 2〜4) : Type / Key / Count
            if (cols.Length > DEMAND_BASE_COL)  // 最低限 Demand がある
            {
                string typeStr  = cols[DEMAND_BASE_COL].Trim();

                // An empty Type column leaves demand unset, which is how a row declares that it
                // has no demand.
                if (!string.IsNullOrEmpty(typeStr))
                {
                    string key      = GetSafe(cols, DEMAND_BASE_COL + 1);
                    string countStr = GetSafe(cols, DEMAND_BASE_COL + 2);
                    template.demand = ParseValueCount(typeStr, key, countStr, "Demand1");
                }
            }

            // Reward1 (col 5〜7) : Type / Key / Count
            if (cols.Length > REWARD_BASE_COL)
            {
                string typeStr = cols[REWARD_BASE_COL].Trim();

                if (!string.IsNullOrEmpty(typeStr))
                {
                    string key      = GetSafe(cols, REWARD_BASE_COL + 1);
                    string countStr = GetSafe(cols, REWARD_BASE_COL + 2);
                    template.reward = ParseValueCount(typeStr, key, countStr, "Reward1");
                }
            }

            return template;
        }

        /// <summary>列から ChosenRate を整数で取り出して返す。</summary>
        static int ParseChosenRate(string[] cols)
        {
            // A missing column throws, so every accepted row has at least nine columns, even a row
            // whose reward columns are blank.
            if (CHOSEN_RATE_COL >= cols.Length || string.IsNullOrWhiteSpace(cols[CHOSEN_RATE_COL]))
            {
                throw new Exception("ChosenRate が設定されていません。");
            }

            var rateStr = cols[CHOSEN_RATE_COL].Trim();

            // Zero passes the checks below, so a template may carry a weight of 0.
            if (!int.TryParse(rateStr, out var rate))
            {
                throw new Exception($"ChosenRate 数値化失敗: '{rateStr}'");
            }

            if (rate < 0)
            {
                throw new Exception($"ChosenRate は0以上である必要があります: '{rateStr}'");
            }

            return rate;
        }

        /// <summary>Type/Key/Count の 3 要素から ValueCount を生成して返す。</summary>
        static ValueCount ParseValueCount(string type, string key, string cnt, string label)
        {
            // Failures here go straight to Debug.LogError, not to the onParseError callback, and
            // return null instead of throwing. The row is therefore still kept, with that demand
            // or reward set to null.
            if (!int.TryParse(cnt, out var countInt))
            {
                Debug.LogError($"[{label}] Count 数値化失敗: '{cnt}'");
                return null;
            }

            // Type matching ignores case, so 'tag' and 'ITEM' are both accepted.
            if (type.Equals("Tag", StringComparison.OrdinalIgnoreCase))
            {
                return new TagCount(key, countInt);
            }
            else if (type.Equals("Item", StringComparison.OrdinalIgnoreCase))
            {
                return new ItemCount(key, countInt);
            }
            else
            {
                Debug.LogError($"[{label}] Type が 'Tag' または 'Item' ではありません: '{type}'");
                return null;
            }
        }

        /// <summary>範囲外アクセスを防ぎながら cols から値を取得する。範囲外の場合は空文字を返す。</summary>
        static string GetSafe(string[] cols, int index)
            => index >= 0 && index < cols.Length ? cols[index].Trim() : string.Empty;
    }
}
