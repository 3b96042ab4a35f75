/*
 * Owns the main and bird's-eye cameras and tracks which one the UI canvas renders against. The
 * first instance becomes the static Instance and makes the main camera active in Awake.
 * UseBirdsEyeCamera switches at once to the overhead camera, copying the current pose before
 * tilting it down. MoveBirdsEyeCamera pans it, and UseMainCamera tweens back to the main camera's
 * position before switching. Every tween runs on unscaled time, so it still plays while time scale
 * is zero.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UI.Interaction;
using UnityEngine;

namespace UI
{
    public class CameraManager : MonoBehaviour, IWorldOperationRenderContext
    {
        public static CameraManager Instance { get; private set; }
        [SerializeField]
        private Camera _mainCamera;
        [SerializeField]
        private Camera _birdsEyeCamera;
        [SerializeField]
        private Canvas _uiCanvas;
        private const Ease CameraMoveEase = Ease.OutQuad;
        private const float CameraMoveDuration = 0.2f;

        public Camera MainCamera => _mainCamera;
        public Camera BirdsEyeCamera => _birdsEyeCamera;
        public Camera ActiveCamera { get; private set; }
        /// <summary>
        /// Configured means all three references are set and the two cameras are distinct objects;
        /// `this != null` uses Unity's destroyed-object check.
        /// </summary>
        public bool IsConfigured => this != null
            && _mainCamera != null
            && _birdsEyeCamera != null
            && _uiCanvas != null
            && !ReferenceEquals(_mainCamera, _birdsEyeCamera);
        public bool IsActive => this != null && isActiveAndEnabled;
        private void Awake()
        {
            // Destroy is deferred, so a duplicate still runs InitializeRenderContext below on its
            // own references.
            if (Instance == null) Instance = this;
            else Destroy(this);
            InitializeRenderContext();
        }

        public void InitializeRenderContext()
        {
            if (!IsConfigured)
            {
                throw new System.InvalidOperationException(
                    "World camera references must be authored."
                );
            }

            // The early return makes repeated calls harmless and keeps an active bird's-eye camera
            // from being reset.
            if (ActiveCamera != null) return;

            _mainCamera.enabled = true;
            _birdsEyeCamera.enabled = false;
            _uiCanvas.worldCamera = _mainCamera;
            ActiveCamera = _mainCamera;
        }

        public async UniTask UseMainCamera(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (ActiveCamera == null)
            {
                InitializeRenderContext();
                return;
            }

            if (ActiveCamera == _mainCamera) return;

            // Here the active camera is the bird's-eye one: it turns to a 60-degree pitch and
            // moves to the main camera's position over 0.2 seconds, and the swap happens only in
            // OnComplete, so ActiveCamera stays bird's-eye until the motion ends.
            await DOTween.Sequence()
                .SetLink(ActiveCamera.gameObject)
                .SetUpdate(true)
                .Join(ActiveCamera.transform
                    .DORotate(new Vector3(60, 0, 0), CameraMoveDuration)
                    .SetEase(CameraMoveEase)
                    .SetUpdate(true))
                .Join(ActiveCamera.transform
                    .DOMove(_mainCamera.transform.position, CameraMoveDuration)
                    .SetEase(CameraMoveEase)
                    .SetUpdate(true))
                .OnComplete(() =>
                {
                    _mainCamera.enabled = true;
                    _birdsEyeCamera.enabled = false;
                    _uiCanvas.worldCamera = _mainCamera;
                    ActiveCamera = _mainCamera;
                });
        }

        public void UseBirdsEyeCamera()
        {
            _birdsEyeCamera.enabled = true;
            _mainCamera.enabled = false;
            _uiCanvas.worldCamera = _birdsEyeCamera;
            // Copying the active camera's pose first makes the switch seamless before the
            // 0.2-second tilt to a straight-down 90 degrees; ActiveCamera must already be set,
            // which Awake's initialization does.
            _birdsEyeCamera.transform.position = ActiveCamera.transform.position;
            _birdsEyeCamera.transform.rotation = ActiveCamera.transform.rotation;
            _birdsEyeCamera.transform
                .DORotate(new Vector3(90, 0, 0), CameraMoveDuration)
                .SetEase(CameraMoveEase)
                .SetUpdate(true)
                .SetLink(gameObject);
            ActiveCamera = _birdsEyeCamera;
        }
        public void MoveBirdsEyeCamera(Vector3 targetPosition)
        {
            _birdsEyeCamera.transform
                .DOMove(targetPosition, CameraMoveDuration)
                .SetEase(CameraMoveEase)
                .SetUpdate(true)
                .SetLink(gameObject);
        }
    }
}
