/*
 * Keeps one persistent controller that shrinks every on-screen camera to the viewport computed for
 * the chosen aspect-ratio mode and covers the rest of the screen with black bars on a top-most
 * overlay canvas. Apply creates the controller on first use, stores the sanitized mode and applies
 * it at once. After that, the viewport is reapplied on each scene load and in every LateUpdate, so
 * cameras created later and window size changes are covered. Each apply also moves the content of
 * any child named ScreenViewportContent under a canvas back to that canvas before recalculating.
 */
using UnityEngine;

namespace Utility
{
    /// <summary>
    /// ウィンドウ/全画面の切り替え方針と入力律速から分離した、各Cameraのviewport制御。
    /// 値はScreenAspectRatioModeで受け取り、この共通部品はUnityの表示領域へ変換するだけ。
    /// </summary>
    public sealed class ScreenViewportController : MonoBehaviour
    {
        private const string RootName = "ScreenViewportController";
        private const string BarCanvasName = "ScreenAspectRatioBars";

        // 名前変更前の常駐Canvasが生成したシーン内容を含む退避rootを探し、
        // 本物のシーン内容へ戻すAssetからの後方参照。
        // 新規Canvasは使わない退避root名のため、通常運用では何も見つけない。
        private const string LegacyCanvasViewportRootName = "ScreenViewportContent";

        /// <summary>
        /// The single live controller. Awake assigns it and destroys any later duplicate, and it
        /// survives scene changes through DontDestroyOnLoad.
        /// </summary>
        private static ScreenViewportController _instance;

        private Canvas _barCanvas;
        private RectTransform _leftBar;
        private RectTransform _rightBar;
        private RectTransform _topBar;
        private RectTransform _bottomBar;
        private ScreenAspectRatioMode _mode = ScreenAspectRatioSettings.DefaultMode;
        private Rect _lastViewport = new Rect(0f, 0f, 1f, 1f);

        /// <summary>
        /// 固定DI境界へ押し込まず、ゲーム側イベントから共通制御を操作する。
        /// </summary>
        public static void Apply(ScreenAspectRatioMode mode)
        {
            EnsureInstance().SetMode(mode);
        }

        /// <summary>
        /// Unity's bool conversion treats a destroyed controller as missing, so a new host is
        /// created in that case. AddComponent runs Awake immediately, which registers the instance
        /// and builds the bars before SetMode runs.
        /// </summary>
        private static ScreenViewportController EnsureInstance()
        {
            if (_instance)
            {
                return _instance;
            }

            var host = new GameObject(RootName);
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<ScreenViewportController>();
            return _instance;
        }

        private void Awake()
        {
            // A second controller, such as one placed in a scene, removes its whole GameObject so
            // that only the first one keeps applying viewports.
            if (_instance && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);
            EnsureBars();
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled or destroyed controller receives no
            // scene callbacks.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        private void LateUpdate()
        {
            // Sceneごとに生成したCameraを漏れなくする。
            ApplyNow();
        }

        /// <summary>
        /// 外部から受け取った値のセーブ形式を知らず、Unityの表示単位だけを扱う。
        /// </summary>
        private void SetMode(ScreenAspectRatioMode mode)
        {
            // Sanitized before storing, so later frames reuse a supported mode.
            _mode = ScreenAspectRatioSettings.Sanitize(mode);
            ApplyNow();
        }

        private void OnSceneLoaded(
            UnityEngine.SceneManagement.Scene scene,
            UnityEngine.SceneManagement.LoadSceneMode mode
        )
        {
            ApplyNow();
        }

        /// <summary>
        /// The order matters: legacy content is restored first, then the viewport is computed, then
        /// cameras are updated, and finally the bars are sized to the same rectangle.
        /// </summary>
        private void ApplyNow()
        {
            RestoreLegacyOverlayCanvasViewportRoots();

            // Uses the current Screen.width and Screen.height each time, so a resized window gets
            // a new viewport on the next LateUpdate.
            Rect viewport = ScreenAspectRatioSettings.CalculateViewport(
                _mode,
                Screen.width,
                Screen.height
            );
            ApplyToCameras(viewport);
            ApplyBars(viewport);
            _lastViewport = viewport;
        }

        private static void ApplyToCameras(Rect viewport)
        {
            // Camera.allCameras lists enabled cameras, so a camera enabled later is picked up on a
            // following frame.
            Camera[] cameras = Camera.allCameras;
            for (int i = 0; i < cameras.Length; i++)
            {
                Camera camera = cameras[i];
                // Cameras that render into a RenderTexture are left unchanged so their output
                // keeps filling the texture.
                if (!camera || camera.targetTexture)
                {
                    continue;
                }

                // RenderTexture出力のCameraを除き、重ねシーンのCameraにも適用する。
                camera.rect = viewport;
            }
        }

        private void EnsureBars()
        {
            if (_barCanvas)
            {
                return;
            }

            var host = new GameObject(BarCanvasName);
            host.transform.SetParent(transform, false);
            _barCanvas = host.AddComponent<Canvas>();
            _barCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // overrideSorting with the largest short value as the order keeps the bars above
            // overlay canvases with a lower sorting order.
            _barCanvas.overrideSorting = true;
            _barCanvas.sortingOrder = short.MaxValue;

            _leftBar = CreateBar("Left");
            _rightBar = CreateBar("Right");
            _topBar = CreateBar("Top");
            _bottomBar = CreateBar("Bottom");
        }

        private RectTransform CreateBar(string objectName)
        {
            var bar = new GameObject(objectName);
            bar.transform.SetParent(_barCanvas.transform, false);
            var rectTransform = bar.AddComponent<RectTransform>();
            var image = bar.AddComponent<UnityEngine.UI.Image>();
            image.color = Color.black;
            // Bars ignore raycasts, so they never block pointer input to the UI underneath.
            image.raycastTarget = false;
            return rectTransform;
        }

        private void ApplyBars(Rect viewport)
        {
            EnsureBars();

            // Bars are needed only when the viewport leaves part of the 0..1 screen uncovered;
            // otherwise the whole canvas is hidden.
            bool hasBars = viewport.xMin > 0f ||
                           viewport.yMin > 0f ||
                           viewport.xMax < 1f ||
                           viewport.yMax < 1f;
            _barCanvas.gameObject.SetActive(hasBars);
            if (!hasBars)
            {
                return;
            }

            // Left and right bars span the full height, while bottom and top bars span only the
            // viewport width, so corners are not covered twice. A viewport at x 0.125 with width
            // 0.75 gives a left bar over 0..0.125, a right bar over 0.875..1, and zero-height top
            // and bottom bars.
            SetAnchorRect(_leftBar, new Rect(0f, 0f, viewport.xMin, 1f));
            SetAnchorRect(_rightBar, new Rect(viewport.xMax, 0f, 1f - viewport.xMax, 1f));
            SetAnchorRect(_bottomBar, new Rect(viewport.xMin, 0f, viewport.width, viewport.yMin));
            SetAnchorRect(_topBar, new Rect(viewport.xMin, viewport.yMax, viewport.width, 1f - viewport.yMax));
        }

        /// <summary>
        /// Scans every canvas, including inactive ones, for a direct child named
        /// ScreenViewportContent, moves that child's children back under the canvas and removes the
        /// emptied child.
        /// </summary>
        private static void RestoreLegacyOverlayCanvasViewportRoots()
        {
            Canvas[] canvases = FindObjectsByType<Canvas>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            for (int i = 0; i < canvases.Length; i++)
            {
                Canvas canvas = canvases[i];
                if (!canvas || canvas.name == BarCanvasName)
                {
                    continue;
                }

                if (!(canvas.transform is RectTransform parent))
                {
                    continue;
                }

                RectTransform viewportRoot = parent.Find(LegacyCanvasViewportRootName) as RectTransform;
                if (!viewportRoot)
                {
                    continue;
                }

                // Always taking child 0 and appending it keeps the children in their original
                // order, placed after the canvas's existing children.
                while (viewportRoot.childCount > 0)
                {
                    Transform child = viewportRoot.GetChild(0);
                    child.SetParent(parent, false);
                    child.SetAsLastSibling();
                }

                // Destroy is for play mode and is deferred to the end of the frame; outside play
                // mode the object is removed at once with DestroyImmediate.
                if (Application.isPlaying)
                {
                    Destroy(viewportRoot.gameObject);
                }
                else
                {
                    DestroyImmediate(viewportRoot.gameObject);
                }
            }
        }

        /// <summary>
        /// Anchors are fractions of the canvas and the offsets are zeroed, so the bar exactly fills
        /// the anchored rectangle at any resolution.
        /// </summary>
        private static void SetAnchorRect(RectTransform rectTransform, Rect rect)
        {
            rectTransform.anchorMin = new Vector2(rect.xMin, rect.yMin);
            rectTransform.anchorMax = new Vector2(rect.xMax, rect.yMax);
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
        }
    }
}
