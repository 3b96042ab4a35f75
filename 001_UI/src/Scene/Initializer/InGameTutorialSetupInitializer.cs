/*
 * Prepares the in-game tutorial setup scene after the base class has waited for boot. It
 * initializes the state manager, releases unused assets, and initializes the common UI so that
 * only the game menu is navigable, with the state manager owning game-menu input overrides. It
 * then clears every item's tags, shows the cursor and attaches a Spine animator for the office
 * skeleton. Nothing runs after the wipe.
 */
using System.Threading;
using Animator.Spine;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Items;
using Map.Biome;
using Spine.Unity;
using Tutorial.InGameTutorial;
using UI;
using UI.Encyclopedia;
using UnityEngine;

namespace Scene.Initializer
{
	public class InGameTutorialSetupInitializer : ZalraliaSceneInitializerBase
	{
		[SerializeField] private SkeletonAnimation _skeletonAnimation;
		private OfficeSpineAnimator _officeSpineAnimator;
		[SerializeField] private CommonUIController _commonUIController;
		[SerializeField] private CanvasGroup _commonUIBackgroundCanvasGroup;
		[SerializeField] private InGameTutorialSetupStateManager _stateManager;

		private System.Collections.Generic.Dictionary<BiomeType, Sprite> _biomeIconSprites;

		protected override async UniTask SceneInitializeAsync(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();

			_stateManager.Initialize();
			
			// シーン遷移直前に肥大したメモリを解放
			await Resources.UnloadUnusedAssets();
			System.GC.Collect();
			// Runs after the state manager is initialized because that manager is passed in as the
			// owner of game-menu input overrides.
			await _commonUIController.InitializeAsync(ct, backgroundCanvasGroup: _commonUIBackgroundCanvasGroup, navigationScope: CommonUINavigationScope.GameMenuOnly, gameMenuInputOverrideOwner: _stateManager);

			// ItemDB のタグを初期化
			foreach(var item in ItemDB.GetAll())
				item.ResetTags();

			SetTexts(ct);
			Cursor.visible = true;

			// The animator is added at runtime rather than serialized, so each scene load creates
			// a fresh component bound to the serialized skeleton.
			_officeSpineAnimator = gameObject.AddComponent<OfficeSpineAnimator>();
			_officeSpineAnimator.Initialize(_skeletonAnimation, false);
		}

		public static void DoFade(bool isEnabled, CanvasGroup targetPanel, float fadeDuration = 0.2f)
		{
			var toA = isEnabled ? 1f : 0f;
			if(isEnabled)
				targetPanel.DOFade(toA, fadeDuration).SetLink(targetPanel.gameObject).OnComplete(() => targetPanel.interactable = targetPanel.blocksRaycasts = true);
			// Input is blocked at once. When fading in, the OnComplete of the first tween sets
			// interactable and blocksRaycasts back to true. SetLink ties each tween to the panel's
			// GameObject so it is killed along with it.
			targetPanel.interactable = targetPanel.blocksRaycasts = false;
			targetPanel.DOFade(toA, fadeDuration).SetLink(targetPanel.gameObject);
		}

		protected override UniTask DoAfterWipeAsync(CancellationToken ct)
		{
			return UniTask.CompletedTask;
		}

		// 多言語対応するテキストを設定する
		private void SetTexts(CancellationToken ct)
		{
			ct.ThrowIfCancellationRequested();
		}
	}
}
