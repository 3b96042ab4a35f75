/*
 * Maps each tracked map object to its own PositionTrackArrowUI marker. Register creates and
 * initializes a marker under the tracking area. LateUpdate refreshes every live marker with the
 * active world camera and drops any whose target is gone. Unregister and Clear destroy markers.
 * Markers report pointer hover back through SetHoveredTracker and ClearHoveredTracker, and
 * TryGetHoveredMapObject exposes the hovered target. Other code reaches the component through the
 * static Instance.
 */
using Input;
using Map.MapObjects.PureClass;
using System.Collections.Generic;
using UI.Interaction;
using UnityEngine;

namespace UI.PositionTrackerUIs
{
    /// <summary>
    /// 画面上の矢印による位置追跡UIを管理するコンポーネント
    /// Hierarchyに1つだけ配置し、静的参照から各種処理に渡して使う
    /// </summary>
    public class PositionTrackingUIController
        : MonoBehaviour
    {
        // 矢印UIの追跡対象を保持する辞書
        private readonly Dictionary<MapObject, PositionTrackArrowUI> _trackers = new();

        // Update中の削除で列挙を壊さないよう、削除対象を一時退避するリスト
        private readonly List<MapObject> _removeTargets = new();

        /// <summary>
        /// Parent for every marker and the rect they are clamped into; Awake falls back to this
        /// object's own RectTransform.
        /// </summary>
        [SerializeField]
        private RectTransform _trackingArea;

        // カメラ中央から対象位置へ向かう方向矢印のプレハブ
        [UIInputDisplayTemplate]
        [SerializeField]
        PositionTrackArrowUI _trackerPrefab;

        // UI座標の計算に使うカメラ取得用の参照
        private Canvas _canvas;

        /// <summary>
        /// Reset whenever its marker is unregistered or everything is cleared, so it does not keep
        /// a removed entry.
        /// </summary>
        private PositionTrackArrowUI _hoveredTracker;

        public static PositionTrackingUIController Instance { get; private set; }

        private void Awake()
        {
            // The last Awake wins, and OnDestroy clears the reference only while it still points
            // here.
            Instance = this;

            // 矢印UIの配置先は明示指定を優先し、無ければこのコンポーネントを置いたRectTransformを使う
            if (!_trackingArea)
                _trackingArea = transform as RectTransform;


            _canvas = GetComponentInParent<Canvas>();
            // Prefabそのものは基準配置として使い、実際の配置先は追跡面にする
            if (_trackerPrefab)
                _trackerPrefab.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        private void LateUpdate()
        {
            // Without a CameraManager instance or an active camera, nothing is refreshed this
            // frame and markers keep their last placement.
            Camera worldCamera =
                CameraManager.Instance
                    ? CameraManager.Instance.ActiveCamera
                    : null;

            if (!worldCamera || !_trackingArea)
                return;


            // Overlay CanvasのカメラはnullのためUI座標変換で使えるカメラを明示的に取得する
            Camera uiCamera = GetUiCamera();


            // 追跡対象の削除中にDictionaryを直接変更しない
            _removeTargets.Clear();

            foreach (var pair in _trackers)
            {
                PositionTrackArrowUI tracker = pair.Value;

                if (!tracker || !tracker.IsTargetAlive())
                {
                    // A marker destroyed elsewhere, or one whose target is gone, is only listed
                    // here, because removing entries inside the loop would break the enumeration.
                    _removeTargets.Add(pair.Key);
                    continue;
                }


                tracker.Refresh(
                    worldCamera,
                    _trackingArea,
                    uiCamera
                );
            }


            // Unregister drops each listed entry, clears a matching hover and destroys any marker
            // still present.
            foreach (MapObject mapObject in _removeTargets)
                Unregister(mapObject);
        }


        /// <summary>
        /// 追跡対象を登録し、対応する矢印UIを返す
        /// 選択フラグは呼び出し側で管理し、このクラスでは対象の追跡UIだけを扱う
        /// </summary>
        public PositionTrackArrowUI Register(MapObject mapObject)
        {
            if (mapObject == null)
                return null;


            // Registering the same object twice returns the first marker instead of creating a
            // second one.
            if (_trackers.TryGetValue(mapObject, out var existingTracker))
                return existingTracker;


            // Without a prefab or tracking area nothing is created and null is returned, the same
            // result as for a null object.
            if (!_trackerPrefab || !_trackingArea)
                return null;


            var newTracker =
                UIInputFactory.CreateDisplay(
                    _trackerPrefab,
                    _trackingArea,
                    false
                );


            // Initialize hides the new marker; it appears only after a later LateUpdate finds its
            // address grid.
            newTracker.Initialize(
                mapObject,
                this
            );


            _trackers.Add(
                mapObject,
                newTracker
            );


            return newTracker;
        }


        /// <summary>
        /// 指定した対象の矢印UIを削除する
        /// </summary>
        public void Unregister(MapObject mapObject)
        {
            if (mapObject == null)
                return;


            if (!_trackers.Remove(mapObject, out var tracker))
                return;


            if (_hoveredTracker == tracker)
                _hoveredTracker = null;


            if (tracker)
                Destroy(tracker.gameObject);
        }


        /// <summary>
        /// 生成済みの矢印UIをすべて削除する
        /// </summary>
        public void Clear()
        {
            // Unity defers the actual destruction to the end of the frame, while the map is
            // emptied immediately.
            foreach (var tracker in _trackers.Values)
            {
                if (tracker)
                    Destroy(tracker.gameObject);
            }

            _trackers.Clear();
            _hoveredTracker = null;
        }

        public bool TryGetHoveredMapObject(out MapObject mapObject)
        {
            mapObject = null;

            // Fails when nothing is hovered, when the hovered marker was destroyed, or when its
            // target has no address grid.
            if (!_hoveredTracker || !_hoveredTracker.CanProvideInfo())
                return false;

            mapObject = _hoveredTracker.MapObject;
            return mapObject != null;
        }

        internal void SetHoveredTracker(PositionTrackArrowUI tracker)
        {
            _hoveredTracker = tracker;
        }

        internal void ClearHoveredTracker(PositionTrackArrowUI tracker)
        {
            if (_hoveredTracker == tracker)
                _hoveredTracker = null;
        }

        private Camera GetUiCamera()
        {
            // An overlay canvas needs no camera for ScreenPointToLocalPointInRectangle, so null is
            // returned; other render modes use the canvas's world camera.
            if (!_canvas || _canvas.renderMode == RenderMode.ScreenSpaceOverlay)
                return null;

            return _canvas.worldCamera;
        }
    }
}
