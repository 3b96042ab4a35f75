/*
 * Two window base classes that hold input blocks while open. The first takes a gameplay-world
 * input block from GameplayWorldInputPolicy on Open and releases it on Close or Dispose. The
 * second also takes a block from a LandPurchaseInputManager before that and releases it
 * afterwards. Each block is held at most once at a time, so repeated Open calls do not stack
 * blocks.
 */
using Input.PlayerAction;
using UI.SelectableWindow.Cell;
using UnityEngine.UI;

namespace UI.SelectableWindow.ISelectableWindows
{
    public abstract class GameplayWorldInputBlockingWindowWithCells : WindowWithCells
    {
        private System.IDisposable _gameplayWorldInputBlock;
        private bool _isClosingGameplayWorldInputBlock;

        protected GameplayWorldInputBlockingWindowWithCells(
            WindowSwitcher switcher,
            LayoutGroup layoutGroup,
            int cellCount,
            CellComponents cellComponents,
            UnityEngine.Transform parent)
            : base(switcher, layoutGroup, cellCount, cellComponents, parent)
        {
        }

        public override void Open(int cellCount)
        {
            // Records whether this call took the block; if base.Open throws, only a block taken
            // here is released before the exception is rethrown.
            var acquiredGameplayWorldInputBlock = _gameplayWorldInputBlock == null;
            _gameplayWorldInputBlock ??= GameplayWorldInputPolicy.AcquireBlock();
            try
            {
                base.Open(cellCount);
            }
            catch
            {
                if (acquiredGameplayWorldInputBlock)
                {
                    ReleaseGameplayWorldInputBlock();
                }

                throw;
            }
        }

        public override void Close()
        {
            // A Close that starts while one is already in progress returns at once.
            if (_isClosingGameplayWorldInputBlock)
            {
                return;
            }

            _isClosingGameplayWorldInputBlock = true;
            try
            {
                base.Close();
            }
            finally
            {
                // The nested finally blocks release the block even if base.Close throws, and reset
                // the flag even if the release throws.
                try
                {
                    ReleaseGameplayWorldInputBlock();
                }
                finally
                {
                    _isClosingGameplayWorldInputBlock = false;
                }
            }
        }

        public override void Dispose()
        {
            ReleaseGameplayWorldInputBlock();
            base.Dispose();
        }

        internal void ReleaseGameplayWorldInputBlock()
        {
            var gameplayWorldInputBlock = _gameplayWorldInputBlock;
            // The field is cleared before Dispose, so a second call finds nothing and the block is
            // disposed once.
            _gameplayWorldInputBlock = null;
            gameplayWorldInputBlock?.Dispose();
        }
    }

    public abstract class LandPurchaseBlockingWindowWithCells : GameplayWorldInputBlockingWindowWithCells
    {
        private readonly LandPurchaseInputManager _landPurchaseInputManager;
        private System.IDisposable _landPurchaseInputBlock;

        protected LandPurchaseBlockingWindowWithCells(
            WindowSwitcher switcher,
            LayoutGroup layoutGroup,
            int cellCount,
            CellComponents cellComponents,
            UnityEngine.Transform parent,
            LandPurchaseInputManager landPurchaseInputManager)
            : base(switcher, layoutGroup, cellCount, cellComponents, parent)
        {
            _landPurchaseInputManager = landPurchaseInputManager;
        }

        public override void Open(int cellCount)
        {
            // Land purchase input is blocked before the base Open takes the gameplay-world block;
            // Close releases them in reverse order.
            BlockLandPurchaseInput();
            base.Open(cellCount);
        }

        public override void Close()
        {
            base.Close();
            ReleaseLandPurchaseInputBlock();
        }

        public override void Dispose()
        {
            ReleaseLandPurchaseInputBlock();
            base.Dispose();
        }

        private void BlockLandPurchaseInput()
        {
            if (_landPurchaseInputBlock != null)
            {
                return;
            }

            // With no manager the block stays null, so the next Open tries again.
            _landPurchaseInputBlock = _landPurchaseInputManager?.BlockActions();
        }

        private void ReleaseLandPurchaseInputBlock()
        {
            _landPurchaseInputBlock?.Dispose();
            _landPurchaseInputBlock = null;
        }
    }
}
