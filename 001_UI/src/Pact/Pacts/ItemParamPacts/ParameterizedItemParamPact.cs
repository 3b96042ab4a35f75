/*
 * Builds item-parameter pacts whose description placeholders are filled with the same constants
 * that drive their effects. The constructors are private, so instances come only from the static
 * factories. Each factory pairs one or more tag-based or ID-based effects with a description key
 * and placeholder values. GenerateDescription takes the base heading and bullet, then swaps each
 * placeholder for its value.
 */
using System.Collections.Generic;
using System.Globalization;
using Items;                // ItemParamModifyEffect

namespace Pact.Pacts.ItemParamPacts
{
    /// <summary>
    /// 説明文内の <add_count> / <multiple_count> 等のプレースホルダを
    /// 注入した Count 実値で置き換える項目パラメータ系契約の共通クラス
    /// 
    /// 個別契約は本クラスへの薄いファクトリ (static メソッド) として実装する
    /// </summary>
    internal sealed class ParameterizedItemParamPact : ItemParamPact
    {
        const string ADD_COUNT_PLACE_HOLDER = "<add_count>";
        const string MULTIPLE_COUNT_PLACE_HOLDER = "<multiple_count>";
        
        const int ADD_TAG2_ADD_COUNT = 3;       // 「建築」Tag アイテムの Count を +3
        const int MULTI_TAG4_MULTI_COUNT = 4;   // 「嗜好品」Tag アイテムの Count を ×4
        const int ADD_TAG568_ADD_COUNT = 3;     // 「コバルト」「苛性ソーダ」「ソーダ灰」ID アイテムの Count を +3
        const int ADD_TAGALL_ADD_COUNT = 1;     // 登録済の全 Tag アイテムの Count を +1
        const int ADD_TAG1_ADD_COUNT = 1;       // 「現金」Tag アイテムを +1

        /// <summary>
        /// These are pairs of placeholder and value. They are applied in order, and an empty array
        /// leaves the base text unchanged.
        /// </summary>
        readonly (string placeHolder, int value)[] _descriptionParameters;

        /// <summary>
        /// Used by factories that have only one effect; the base class wraps that effect in a list.
        /// </summary>
        private ParameterizedItemParamPact(
            ItemParamModifyEffect effect,
            PactProperty property,
            string descKey,
            params (string placeHolder, int value)[] descriptionParameters 
        ) : base(effect, property, descKey)
        {
            _descriptionParameters = descriptionParameters;
        }
        
        private ParameterizedItemParamPact(
            List<ItemParamModifyEffect> effects, 
            PactProperty property,
            string descKey,
            params (string placeHolder, int value)[] descriptionParameters 
        ) : base(effects, property, descKey)
        {
            _descriptionParameters = descriptionParameters;
        }

        internal static ParameterizedItemParamPact CreateAddTag2(PactProperty property)
        {
            // The same constant feeds both the +3 operation and <add_count>, so changing it
            // updates the effect and the text together.
            return new ParameterizedItemParamPact(
                CreateAddCountEffect("Construction", ADD_TAG2_ADD_COUNT), property,
                "AddTag2D", (ADD_COUNT_PLACE_HOLDER, ADD_TAG2_ADD_COUNT));
        }
        
        /// <summary>
        /// The effect searches by the "Luxury" kind and multiplies the matching counts by 4, which
        /// also fills &lt;multiple_count&gt;.
        /// </summary>
        internal static ParameterizedItemParamPact CreateMultiTag4(PactProperty property) => new(
            CreateMultiplyEffect("Luxury", MULTI_TAG4_MULTI_COUNT), property,
            "MultiTag4D", (MULTIPLE_COUNT_PLACE_HOLDER, MULTI_TAG4_MULTI_COUNT));

        /// <summary>
        /// Three ID searches, each limited to the "Chemical" kind, each add 3. They are separate
        /// effects, so an item can be hit by more than one of them.
        /// </summary>
        internal static ParameterizedItemParamPact CreateAddTag568(PactProperty property) => new(
            new List<ItemParamModifyEffect>()
            {
                new ItemParamModifyEffect(
                    new SearchByItemIDAndKind("Cobalt", "Chemical"),
                    new AddCountItemParamOperation(ADD_TAG568_ADD_COUNT)),
                new ItemParamModifyEffect(
                    new SearchByItemIDAndKind("Lye", "Chemical"),
                    new AddCountItemParamOperation(ADD_TAG568_ADD_COUNT)),
                new ItemParamModifyEffect(
                    new SearchByItemIDAndKind("Soda", "Chemical"),
                    new AddCountItemParamOperation(ADD_TAG568_ADD_COUNT)),
            }, property,
            "AddTag568D", (ADD_COUNT_PLACE_HOLDER, ADD_TAG568_ADD_COUNT));

        /// <summary>
        /// Seven kind searches add 1 each. An item carrying several of these kinds receives one +1
        /// per kind.
        /// </summary>
        internal static ParameterizedItemParamPact CreateAddTagAll(PactProperty property) => new(
            new List<ItemParamModifyEffect>
            {
                CreateAddCountEffect("Construction", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Grocery", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Luxury", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Fertilizer", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Chemical", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Magic", ADD_TAGALL_ADD_COUNT),
                CreateAddCountEffect("Fuel", ADD_TAGALL_ADD_COUNT),
            }, property,
            "AddTagAllD", (ADD_COUNT_PLACE_HOLDER, ADD_TAGALL_ADD_COUNT));
        
        /// <summary>
        /// The search uses the "Cash" kind with a single +1 effect.
        /// </summary>
        internal static ParameterizedItemParamPact CreateAddTag1(PactProperty property) => new(
            CreateAddCountEffect("Cash", ADD_TAG1_ADD_COUNT), property,
            "AddTag1D", (ADD_COUNT_PLACE_HOLDER, ADD_TAG1_ADD_COUNT));
        
        protected override string GenerateDescription()
        {
            string description = base.GenerateDescription();

            // <add_count> / <multiple_count> を注入値で置き換える
            foreach (var (placeHolder, value) in _descriptionParameters)
                description = description.Replace(placeHolder, value.ToString(CultureInfo.InvariantCulture));

            return description;
        }
        
        /// <summary>
        /// This effect searches by kind using the given tag ID and adds a fixed amount.
        /// </summary>
        private static ItemParamModifyEffect CreateAddCountEffect(string tagID, int addCount) =>
            new(new SearchByKind(tagID),
                new AddCountItemParamOperation(addCount));

        /// <summary>
        /// Like CreateAddCountEffect, this effect searches by kind, but it multiplies by the factor
        /// instead of adding.
        /// </summary>
        private static ItemParamModifyEffect CreateMultiplyEffect(string tagID, int multiplyCount) =>
            new(new SearchByKind(tagID),
                new MultiplyItemParamOperation(multiplyCount));
    }
}
