/*
 * Base class for scene initializers: on Awake it initializes the scene's input components and then
 * starts an asynchronous sequence. That sequence waits for boot initialization, runs the derived
 * scene setup, requests the wipe-out transition, and finally runs the derived after-wipe work.
 * Cancellation is tied to the destruction of this object.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Input;
using R3;
using UI.Interaction;
using UnityEngine;

namespace Scene.Initializer
{
    public abstract class ZalraliaSceneInitializerBase : MonoBehaviour
    {
        [SerializeField] private SceneUIInputGate _sceneUIInputGate;
        [SerializeField] private UIInputCoordinator _uiInputCoordinator;

        private void Awake()
        {
            _sceneUIInputGate?.Initialize();
            _uiInputCoordinator?.Initialize(true);
            // Fire-and-forget, so Awake returns before initialization finishes.
            InitializeInternal().Forget();
        }
        
        // 初期化処理を呼び出す
        protected abstract UniTask SceneInitializeAsync(CancellationToken ct);
        // 初期化後の処理を呼び出す
        protected abstract UniTask DoAfterWipeAsync(CancellationToken ct);


        // 初期化処理
        private async UniTask InitializeInternal()
        {
            // Destroying the object mid-initialization cancels the derived steps through this
            // token.
            var ct = this.GetCancellationTokenOnDestroy();
            try
            {
                await OnBootLoader.InitializationTask;
                ct.ThrowIfCancellationRequested();

                await SceneInitializeAsync(ct);
                
                // The wipe-out is requested only after scene setup completes, and after-wipe work
                // starts only once it has been requested.
                CompleteInitialization();
                await DoAfterWipeAsync(ct);
            }
            catch (BootInitializationException)
            {
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
        }

        private void CompleteInitialization()
        {
            ZalraliaSceneManager.ZalraliaRequestWipeOut();
        }
    }
}
