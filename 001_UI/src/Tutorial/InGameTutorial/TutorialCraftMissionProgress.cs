/*
 * Tracks the three step conditions of the tutorial craft mission for whichever stage is active,
 * fed by recipe, craft, sale and copy/paste events. Enter selects the stage and clears every flag,
 * and events that do not match the stage are ignored. Sales count only after a matching craft has
 * set an internal flag. A paste counts only if it matches the source and copy sequence recorded by
 * the last accepted copy.
 */
using System;
using Input.PlayerAction;
using Items.Craft;

namespace Tutorial.InGameTutorial
{
    //チュートリアルのクラフトミッションにおける手順条件だけを表す。
    //どの機械がどの画面を開くかという導線制御とは独立させ、単独で検証できるようにする。
    public sealed class TutorialCraftMissionProgress
    {
        public enum Stage
        {
            None,
            Smelter,
            CopyPaste,
            Crafter
        }

        //番号1〜3に対応する3つの手順条件
        private readonly bool[] _completed = new bool[3];

        //コピー手順を開始したときだけ有効な照合番号。
        //別のレシピ適用や別のコピー元から遅れて届いた応答を完了扱いにしない。
        private Stage _stage;
        private long _operationBaseline;
        private long _copySequence;
        private object _copySource;
        private bool _craftedSaleItem;

        /// <summary>
        /// The index must be 0 to 2; any other value throws IndexOutOfRangeException.
        /// </summary>
        public bool IsComplete(int index)
        {
            return _completed[index];
        }

        /// <summary>
        /// Copy and paste notifications whose Sequence is at or below this baseline are treated as
        /// arriving from before the stage began.
        /// </summary>
        public void Enter(Stage stage, long operationBaseline)
        {
            _stage = stage;
            _operationBaseline = operationBaseline;
            _copySequence = 0L;
            _copySource = null;
            _craftedSaleItem = false;
            Array.Clear(_completed, 0, _completed.Length);
        }

        public void RecipeCommanded(CrafterKind kind, string recipeID)
        {
            if (_stage == Stage.Smelter && kind == CrafterKind.Smelter &&
                recipeID == "Lye")
            {
                _completed[0] = true;
            }
            else if (_stage == Stage.Crafter && kind == CrafterKind.Crafter &&
                     recipeID == "Fuel")
            {
                _completed[0] = true;
            }
        }

        /// <summary>
        /// Lye at the Smelter stage and Iron at the Crafter stage only allow a later sale to count;
        /// Fuel at the Crafter stage completes the second step.
        /// </summary>
        public void Crafted(CrafterKind kind, string recipeID)
        {
            if (_stage == Stage.Smelter && kind == CrafterKind.Smelter &&
                recipeID == "Lye")
            {
                _craftedSaleItem = true;
            }

            if (_stage != Stage.Crafter || kind != CrafterKind.Crafter) return;
            if (recipeID == "Fuel") _completed[1] = true;
            if (recipeID == "Iron") _craftedSaleItem = true;
        }

        public void Sold(string itemID, int count)
        {
            // A zero or negative count, or a sale before the stage's item was crafted, never
            // completes a step.
            if (count <= 0 || !_craftedSaleItem) return;
            if (_stage == Stage.Smelter && itemID == "Lye")
            {
                _completed[1] = true;
            }
            else if (_stage == Stage.Crafter && itemID == "Iron")
            {
                _completed[2] = true;
            }
        }

        public void Copied(RecipeOperationNotification operation)
        {
            if (_stage != Stage.CopyPaste || operation.Sequence <= _operationBaseline) return;

            // Every newer copy first clears the recorded source, so a following invalid copy
            // (wrong kind, empty recipe or no source) voids a pending paste match, though step one
            // stays complete.
            _copySource = null;
            _copySequence = 0L;
            if (operation.CrafterKind != CrafterKind.Smelter ||
                string.IsNullOrEmpty(operation.RecipeID) ||
                operation.Source == null) return;

            _copySource = operation.Source;
            _copySequence = operation.CopySequence;
            _completed[0] = true;
        }

        public void Pasted(RecipeOperationNotification operation)
        {
            if (_stage != Stage.CopyPaste ||
                operation.Sequence <= _operationBaseline ||
                _copySource == null ||
                operation.CopySequence != _copySequence ||
                operation.Source != _copySource ||
                operation.CrafterKind != CrafterKind.Smelter ||
                string.IsNullOrEmpty(operation.RecipeID) ||
                operation.Target == null ||
                operation.Source == operation.Target) return;

            // A paste that placed a new object completes the third step, and any other valid paste
            // completes the second; both can end up true.
            _completed[operation.PlacedNew ? 2 : 1] = true;
        }
    }
}
