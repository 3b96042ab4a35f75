/*
 * Builds the result screen's button row from the current build type and game mode, then fills each
 * cell's text, action, optional shortcut and primary styling when the window opens. Gameplay modes
 * on Common or Demo builds get Statistics, Pact History, Factory review, an optional tax statement
 * and Back to Office. Exhibition builds get Return to Title and Endless Mode, and any other case
 * gets Back to Office and Endless Mode. Opening the tax statement suspends this window's input,
 * and it resumes when the statement finishes or fails to open.
 */
using System;
using System.Collections.Generic;
using BaseSystem;
using GameState;
using Input;
using R3;
using Scene;
using UI.Information;
using UI.Interaction;
using UI.SelectableWindow.Cell;
using UI.ViewWithCells;
using Unlocks.Perks;
using Utility.ZALRALIAApp;
using Utility.Localization;
using UnityEngine;
using UnityEngine.UI;
using Tax;

namespace UI.SelectableWindow.ISelectableWindows
{
    public class ResultWindow : WindowWithCells
    {
        private const float PrimaryButtonWidth = 490f;
        /// <summary>
        /// The primary button is widened only when the window has at most this many cells. With
        /// five cells, when the tax button is shown, it keeps its layout width and only gets the
        /// orange tint.
        /// </summary>
        private const int MaximumExpandedPrimaryButtonCellCount = 4;

        private readonly ResultCellData[] _cellSettings;
        private readonly int _defaultCellIndex;

        public int CellCount => _cellSettings.Length;

        /// <summary>
        /// The base constructor creates cells from GetCellCount before this body runs. Each branch
        /// here must therefore build exactly that many entries: 4 or 5 for gameplay results, and 2
        /// otherwise.
        /// </summary>
        public ResultWindow(
            WindowSwitcher switcher,
            LayoutGroup layoutGroup,
            CellComponents cellComponents,
            Action openStatistics,
            Action openPactHistory,
            Action openFactoryReview)
            : base(switcher, layoutGroup, GetCellCount(), cellComponents, layoutGroup.transform.parent)
        {
            if (ShouldShowGameplayResultButtons())
            {
                // Statistics is the only entry given a shortcut; SetButtons binds it to
                // OpenStatsAction.
                var cells = new List<ResultCellData>
                {
                    new(
                        LocalizedTextGetter.GetMessageData("Statistics"),
                        openStatistics,
                        false,
                        Input.GameActions.OpenStatsAction),
                    new(LocalizedTextGetter.GetMessageData("PactHistory"), openPactHistory),
                    new(LocalizedTextGetter.GetMessageData("CheckFactory"), openFactoryReview)
                };

                if (ShouldShowTaxStatementButton())
                {
                    cells.Add(
                        new(
                            LocalizedTextGetter.GetMessageData("TaxHeader"),
                            OpenTaxStatement));
                }

                cells.Add(
                    new(
                        LocalizedTextGetter.GetMessageData("BackToOffice"),
                        LoadOffice,
                        true));

                _cellSettings = cells.ToArray();
                // The last entry, Back to Office, gets focus on Open; with the tax button there
                // are five entries, so the default index is 4. The other branches leave
                // _defaultCellIndex at 0, so their first cell gets focus.
                _defaultCellIndex = _cellSettings.Length - 1;
                return;
            }

            if (BuildDefinition.CurrentBuild == BuildDefinition.BuildType.Exhibition)
            {
                _cellSettings = new[]
                {
                    new ResultCellData(LocalizedTextGetter.GetMessageData("ReturnToTitle"), LoadTitle),
                    new ResultCellData(LocalizedTextGetter.GetMessageData("ToEndlessMode"), GoEndlessMode)
                };
                return;
            }

            _cellSettings = new[]
            {
                new ResultCellData(LocalizedTextGetter.GetMessageData("BackToOffice"), LoadOffice, true),
                new ResultCellData(LocalizedTextGetter.GetMessageData("ToEndlessMode"), GoEndlessMode)
            };
        }

        /// <summary>
        /// base.Open creates the cells and shows the highlight at the cached index. SetButtons then
        /// fills them, and the highlight is switched off, moved to the default index and switched
        /// on, so only that cell appears selected.
        /// </summary>
        public override void Open(int cellCount)
        {
            base.Open(cellCount);
            SetButtons();
            CursorMove(false);
            GetCellIndex().SetCurrent(_defaultCellIndex);
            CursorMove(true);
        }

        /// <summary>
        /// Drops input focus and disables every button while another panel sits on top. It calls
        /// base.UnSelect because this class's own UnSelect closes the window.
        /// </summary>
        public void SuspendInteraction()
        {
            if (!isOpen.CurrentValue)
            {
                return;
            }

            base.UnSelect();
            SetButtonsInteractable(false);
        }

        public void ResumeInteraction()
        {
            if (!isOpen.CurrentValue)
            {
                return;
            }

            SetButtonsInteractable(true);
            Select();
        }

        /// <summary>
        /// Here losing selection closes the whole result window instead of only releasing input.
        /// </summary>
        public override void UnSelect()
        {
            Close();
        }

        private void LoadOffice()
        {
            // The overflow currency step and the entry reason both run before ExitGame is called.
            // The reason uses IsVictoryResult, which counts as false when there is no
            // GameStateManager instance.
            PerkOverflowCurrencyService.ProcessOfficeTransition();

            var gameStateManager = GameStateManager.Instance;
            OfficeEntryReason entryReason = ZalraliaSceneManager.GetResultOfficeEntryReason(
                StaticStateHolders.CurrentGameMode.Get,
                gameStateManager && gameStateManager.IsVictoryResult);
            gameStateManager?.ExitGame();
            ZalraliaSceneManager.LoadOffice(0, entryReason);
        }

        private void LoadTitle()
        {
            GameStateManager.Instance?.ExitGame();
            ZalraliaSceneManager.LoadTitle(0);
        }

        private void GoEndlessMode()
        {
        }

        private void SetButtons()
        {
            List<CellComponents> cells = GetCellComponentsList();

            for (int i = 0; i < CellCount; i++)
            {
                CellComponents cell = cells[i];
                cell.SetText(_cellSettings[i].Text);
                cell.AssignAction(_cellSettings[i].Action);

                if (_cellSettings[i].Shortcut.HasValue)
                {
                    Action command = _cellSettings[i].Action;
                    // The action is copied into a local per iteration for the shortcut lambda. The
                    // shortcut fires only while this window holds input and the cell's button is
                    // interactable, so SuspendInteraction also blocks it.
                    cell.InputShortcut.Bind(
                        _cellSettings[i].Shortcut.Value,
                        UIOperationPhase.Performed,
                        _ =>
                        {
                            command();
                            return UIOperationResult.Executed;
                        },
                        _ => IsInputSelected && cell.GetButton().IsInteractable());
                }

                if (_cellSettings[i].IsPrimaryAction)
                {
                    ApplyPrimaryButtonStyle(cell, CellCount <= MaximumExpandedPrimaryButtonCellCount);
                }
            }
        }

        private static void ApplyPrimaryButtonStyle(CellComponents cell, bool expandButton)
        {
            if (!cell)
            {
                return;
            }

            // Resizing needs a RectTransform, while the orange tint is applied whenever the
            // button's target graphic is an Image.
            if (expandButton && cell.transform is RectTransform cellRectTransform)
            {
                cellRectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, PrimaryButtonWidth);
            }

            if (cell.GetButton()?.targetGraphic is Image targetGraphic)
            {
                targetGraphic.color = ZALRALIAColors.ORANGE_COLOR;
            }
        }

        private void SetButtonsInteractable(bool interactable)
        {
            foreach (CellComponents cell in GetCellComponentsList())
            {
                Button button = cell ? cell.GetButton() : null;
                if (button)
                {
                    button.interactable = interactable;
                }
            }
        }

        /// <summary>
        /// Static because it runs in the constructor's base call, before any instance field is set.
        /// It returns 2, 4 or 5 to match the lists the constructor builds.
        /// </summary>
        private static int GetCellCount()
        {
            if (!ShouldShowGameplayResultButtons())
            {
                return 2;
            }

            return ShouldShowTaxStatementButton() ? 5 : 4;
        }

        private void OpenTaxStatement()
        {
            SuspendInteraction();
            // ResumeInteraction is handed to TryOpen as the callback for when the statement ends.
            // If TryOpen reports failure, interaction resumes at once so the buttons do not stay
            // disabled.
            if (!TaxResultStatementPresenter.TryOpen(ResumeInteraction))
            {
                ResumeInteraction();
            }
        }

        private static bool ShouldShowGameplayResultButtons()
        {
            BuildDefinition.BuildType buildType = BuildDefinition.CurrentBuild;
            GameMode gameMode = StaticStateHolders.CurrentGameMode.Get;

            // Both must hold: the mode is NormalGame, SpecialMission or Reckoning, and the build
            // is Common or Demo.
            return gameMode is GameMode.NormalGame or GameMode.SpecialMission or GameMode.Reckoning &&
                   buildType is BuildDefinition.BuildType.Common or BuildDefinition.BuildType.Demo;
        }

        /// <summary>
        /// Needs both the mode's tax policy to allow the window and a stored statement snapshot.
        /// </summary>
        private static bool ShouldShowTaxStatementButton() =>
            TaxUnlockPolicy.CanShowWindow(StaticStateHolders.CurrentGameMode.Get) &&
            TaxResultStatementStore.HasSnapshot;
    }
}
