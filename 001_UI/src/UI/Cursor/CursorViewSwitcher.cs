/*
 * MonoBehaviour that applies a CursorState to the on-screen cursor. It hides the system cursor,
 * then toggles and fills the cursor image, the impossible marker, the item count text and the
 * placement preview from the state's flags. It also forwards preview creation to
 * PutPreviewManager. It remembers whether the hovered UI is interactable, and that flag picks the
 * sprite used when the default cursor is shown.
 */
using System;
using Fams;
using GameState;
using UI.Cursor.CursorHitInformation;
using UI.Cursor.Preview;
using Input.PlayerAction;
using Map;
using Map.MapObjects.PureClass;
using R3;
using UnityEngine.Rendering;

namespace UI.Cursor
{
    using static DG.Tweening.DOTween;
    using static UnityEngine.Object;
    using Scene;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;
    using TMPro;
    
        public class CursorViewSwitcher : MonoBehaviour
        {
                /// <summary>
                /// Optional: every use is guarded, so preview calls return null or do nothing when
                /// it is unassigned.
                /// </summary>
                [SerializeField] private PutPreviewManager _putPreviewManager;
                [SerializeField] private GameObject _cursorChaser;
                
                [SerializeField] private Image _cursorImage;
                [SerializeField] private Image _impossibleImage;
                [SerializeField] private TextMeshProUGUI _itemCountText;
                [SerializeField] private EffectManipulatorMono _manipulatorEffect; // 設置する際のエフェクト用
                
                [SerializeField] private Sprite _canInteractCursor;
                [SerializeField] private Sprite _defaultCursor;
                
                private static readonly Vector2 CURSOR_HOT_SPOT = new(0, 0);
                /// <summary>
                /// Read only when a state that shows the default cursor is applied; changing it
                /// alone does not redraw the cursor.
                /// </summary>
                private bool _interactable = false;

                private CursorState _cursorStateCache;

                public EffectManipulatorMono ManipulatorEffect => _manipulatorEffect;

                /// <summary>
                /// Hides the system cursor again whenever the window regains focus.
                /// </summary>
                private void OnApplicationFocus(bool hasFocus)
                {
                        if (hasFocus)
                                UnityEngine.Cursor.visible = false;
                }

                public void UpdateCursorSet(CursorState state)
                {
                        // Runs on every call, including calls that return early because the state
                        // matches the cache.
                        UnityEngine.Cursor.visible = false;
                        if (_cursorStateCache.Equals(state))
                        {
                                return;
                        }
                        
                        // The chaser is switched on for any applied state; nothing here switches
                        // it off.
                        if (_cursorChaser)
                        {
                                _cursorChaser.SetActive(true);
                        }
                        
                        // チェック状態の時マウスの画像をホバーしているUIに合わせて変更
                        if (state.showDefaultCursor && _cursorImage)
                        {
                                _cursorImage.enabled = true;
                                // Uses the SetInteractable flag as it stands at this call.
                                _cursorImage.sprite = _interactable? _canInteractCursor : _defaultCursor;
                        }
                        else if (_cursorImage)
                        {
                                // With a custom cursor the image stays disabled unless showSprite
                                // is set, even when a sprite is given.
                                _cursorImage.enabled = state.showSprite;
                                _cursorImage.sprite = state.cursorSprite;
                        }

                        if (_itemCountText)
                        {
                                _itemCountText.enabled = state.showCount;
                        }

                        if (_itemCountText)
                        {
                                _itemCountText.text = state.itemCountString;
                        }

                        if (_impossibleImage)
                        {
                                _impossibleImage.enabled = state.showImpossibleImage;
                        }

                        // Only the on/off flag reaches the preview manager; previewPrefab is not
                        // passed here.
                        if (_putPreviewManager)
                        {
                                _putPreviewManager.ActivatePreview(state.showPreview);
                        }
                }

                /// <summary>
                /// Applies Default through the same path, so the default cursor sprite is shown.
                /// </summary>
                public void CursorReset()
                {
                        var state = CursorState.Default;
                        UpdateCursorSet(state);
                }

                /// <summary>
                /// Returns null when no preview manager is assigned; otherwise the manager builds
                /// the preview for the given fam type.
                /// </summary>
                public GameObject CreateFamPreview(GameObject previewPrefab,EditIfFamAdd.FamType famType)
                {
                        if (_putPreviewManager == null)
                        {
                                return null;
                        }

                        return _putPreviewManager.CreateFamPreview(previewPrefab, famType);
                }

                public GameObject CreatePreviewInstance(GameObject previewPrefab)
                {
                        if (_putPreviewManager == null)
                        {
                                return null;
                        }

                        return _putPreviewManager.CreatePreviewInstance(previewPrefab);
                }

                /// <summary>
                /// The parameter defaults to false, so a call with no argument clears the flag.
                /// </summary>
                public void SetInteractable(bool interactable = false)
                {
                        _interactable = interactable;
                }
        }
}
