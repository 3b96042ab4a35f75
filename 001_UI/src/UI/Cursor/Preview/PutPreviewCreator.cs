/*
 * Builds and owns the placement preview objects. CreateAsync loads the preview cube prefab through
 * Addressables, instantiates it hidden and releases the asset, so CubeInstance is ready before the
 * creator is returned. CreateFamPreview swaps in a new preview instance for a fam type and
 * subscribes to put direction changes. Each change then refreshes the preview's IO effects and its
 * Spine direction or factory rendering. FetchFamIOPorts is also used by other preview operators to
 * map a fam's IO pattern onto a direction.
 */
using System;
using AddressableSystems;
using Animator.Spine;
using Cysharp.Threading.Tasks;
using EditorExtensions;
using Fams;
using Fams.EditIfFamAdd;
using Map.Directions;
using Map.MapObjects.Mono;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.Mono.Port;
using Map.MapObjects.PureClass.FamObjects;
using R3;
using Spine.Unity;
using UnityEngine;

namespace UI.Cursor.Preview
{
    public class PutPreviewCreator
    {
        // Operateでもみるやつら
        public PreviewCubeMono CubeInstance { get; private set; }
        private SkeletonAnimation _anim;
        private FamType _famType;
        // 書き込み禁止
        public FamType GetCurrentFamType => _famType;
        // 書き込みあり
        public GameObject PreviewInstance { get; private set; }
        
        private IOEffectMono _ioEffectMono;
        private readonly PutDirection _putDirection;
        private IDisposable _rotationSubscription;

        /// <summary>
        /// Private so instances come only from CreateAsync, which finishes loading the cube first.
        /// </summary>
        private PutPreviewCreator(PutDirection putDirection)
        {
            _putDirection = putDirection;
        }

        public static async UniTask<PutPreviewCreator> CreateAsync(PutDirection putDirection)
        {
            var instance = new PutPreviewCreator(putDirection);
            await instance.LoadAsync();
            return instance;
        }

        private async UniTask LoadAsync()
        {
            var cubePrefab = await AddressablesLoader
                .LoadAssetAsync<GameObject>("PreviewCube");
            CreateCubeInstance(cubePrefab);
            AddressablesLoader.Release("PreviewCube");
        }

        private void CreateCubeInstance(GameObject cubePrefab)
        {
            CubeInstance = GameObject
                .Instantiate(cubePrefab)
                .GetComponent<PreviewCubeMono>();
            CubeInstance.EnableCurrent(false);
            CubeInstance.name = "PreviewCube";
        }


        /// <summary>
        /// A null or destroyed prefab gets an empty placeholder object, with PreviewInstance and
        /// the subscription left as they were. Otherwise the old preview's subscription is disposed
        /// and the old instance deactivated and destroyed. The new instance is then created at the
        /// prefab's own position and rotation.
        /// </summary>
        public GameObject CreatePreviewInstance( GameObject previewPrefab )
        {
            if (CubeInstance) 
                CubeInstance.EnableCurrent(false);

            var prefab = previewPrefab;
            if (!prefab) {
                return new GameObject("PreviewPrefabWasNull");
            }
            if (PreviewInstance) {
                _rotationSubscription?.Dispose();
                _rotationSubscription = null;
                PreviewInstance.SetActive(false);
                GameObject.Destroy(PreviewInstance);
            }
            PreviewInstance = GameObject.Instantiate(prefab, prefab.transform.position, prefab.transform.rotation);

            return PreviewInstance;
        }

        public GameObject CreateFamPreview(GameObject previewPrefab, FamType famType)
        {
            CreatePreviewInstance(previewPrefab);
            _famType = famType;
            
            PreviewInstance.TryGetComponentInChildren(out _anim);
            var directionPresentation = new FamDirectionPresentation(_anim);

            // Capturing the preview and animation in locals keeps the subscription refreshing this
            // instance even after PreviewInstance is replaced; AddTo ties the subscription to this
            // GameObject's lifetime.
            var boundPreview = PreviewInstance;
            var boundAnimation = _anim;
            _rotationSubscription = _putDirection.OnDirectionChanged
                .Subscribe(dir => RefreshView(boundPreview, dir, famType, boundAnimation, directionPresentation))
                .AddTo(PreviewInstance);
            
            // The subject does not replay the current direction, so the view is refreshed once
            // right away.
            RefreshView(boundPreview, _putDirection.GetDirection(), famType, boundAnimation, directionPresentation);
            return PreviewInstance;
        }

        /// <summary>
        /// Skips a destroyed preview. Spine-animated fams are turned through the direction
        /// presentation and put into idle when track 0 is empty. Fams without animation but with a
        /// FactoryFamMono are rendered for the direction instead.
        /// </summary>
        private void RefreshView(GameObject previewInstance, Direction4 d, FamType famType, SkeletonAnimation anim,
            FamDirectionPresentation directionPresentation)
        {
            if (!previewInstance)
                return;

            if (previewInstance.transform.TryGetComponentInChildren(out IOEffectMono _ioEffectMono))
            {
                var ioPorts = FetchFamIOPorts(famType, d);
                _ioEffectMono.SetEffects(ioPorts);
            }

            if (anim)
            {
                directionPresentation.SetDirection(d);
                if (anim.Actor.GetTrack(0) == null)
                {
                    if (anim.TryGetComponent(out SpineAnimatorBase spineAnimator))
                    {
                        spineAnimator.SetAnimIdle();
                    }
                }
            }
            else if (previewInstance)
            {
                previewInstance.transform.TryGetComponentInChildren(out FactoryFamMono factoryFamMono);
                if (factoryFamMono)
                {
                    FactoryFamObject.Render(_ioEffectMono, d);
                }
            }
        }

        /// <summary>
        /// Reads the fam's IO pattern from the boot parameters and maps it onto direction d.
        /// </summary>
        public static Map.MapObjects.IOPort.IOPorts FetchFamIOPorts(FamType famType, Direction4 d)
        {
            var pattern = FamMaster.Instance.ParamsOnBoot[famType].IOPattern;
            return Map.MapObjects.IOPort.IOMappingDistributor.GetIOPorts(pattern, d);
        }

        public void Dispose()
        {
            _rotationSubscription?.Dispose();
        }
    }
}
