/*
 * Builds familiar objects for every entry in FamRegistry.Map by registering one FamCreator per
 * FamType with FamFactoryRegistry. Each creator is a closure holding the conveyor manager and work
 * scheduler given at registration; when invoked with a spawned GameObject, inventory UI manager
 * and direction, it runs RegisterFamObject. That method reads the type's boot parameters from
 * FamMaster, finds a click collider, creates a dedicated inventory and an optional carried-item
 * preview, and constructs the concrete FamObject by reflection. It then attaches type-specific
 * hooks: craft click receivers for Crafter, Summoner, Smelter and Caretaker, and the carried-item
 * preview for Transporter.
 */
using EditorExtensions;
using Fams.EditIfFamAdd;
using Fams.ParamModification;
using Map;
using Map.Directions;
using Map.FieldItem;
using Map.MapObjects.Mono.Fam;
using Map.MapObjects.PureClass;
using Map.MapObjects.PureClass.FamObjects;
using Map.MapObjects.PureClass.FamObjects.Factories;
using UI.SelectableWindow;
using UI.SelectableWindow.Managers;
using UI.SelectableWindow.Managers.Craft;
using UnityEngine;
using Items.Inventory;
using Items;
using System;
namespace Fams.Summon
{
    /// <summary>
    /// FamFactoryRegistryの初期化を行うヘルパークラス
    /// </summary>
    public static class FamFactoryInitializer
    {
        /// <summary>
        /// 全てのFamCreatorを登録
        /// </summary>
        public static void RegisterFamCreators(ConveyorTransportManager conveyorTransportManager, FamWorkScheduler workScheduler)
        {
            foreach (var famPair in FamRegistry.Map)
            {
                var famType = famPair.Key;
                var objectType = famPair.Value.Item1; // コンストラクタがある型
                // The lambda is not run here; FamFactoryRegistry stores it and calls it later for
                // each placed familiar, using the famType and objectType copied for this
                // iteration.
                FamFactoryRegistry.Register(famType, new FamCreator((instance, uiManager, placementDirection) =>
                {
                    return RegisterFamObject(famType, objectType, instance, uiManager, placementDirection, conveyorTransportManager, workScheduler);
                }));
            }
        }

        private static FamObject RegisterFamObject(FamType t, Type objectType, GameObject o, InventoryUIManager m, Direction4 placementDirection, ConveyorTransportManager conveyorTransportManager, FamWorkScheduler workScheduler)
        {
            // ParamsOnBoot must have an entry for t; its inventory size and capacity feed
            // RegisterInventory below.
            var commonParamsOnBoot = FamMaster.Instance.ParamsOnBoot[t];
            Collider collider = null;

            // まずSpineAnimatorを探す（優先）
            if (o.TryGetComponentInChildren(out Animator.Spine.SpineAnimatorBase spineAnimator, true))
            {
                // Only a collider on the animator's own GameObject counts here; colliders
                // elsewhere are left to the fallback below.
                spineAnimator?.gameObject.TryGetComponent(out collider);
            }

            // SpineAnimatorが存在しない、またはそのオブジェクトにColliderがない場合、任意のColliderを探す
            if (!collider)
            {
                // Reached when no Spine animator was found or its object had no collider; collider
                // can still stay null, and then no click receiver is attached.
                o.TryGetComponentInChildren(out collider, true);
            }


            // インベントリUIマネージャから、対応するインベントリを取り出して、このインベントリを保持したFamObjectを作成
            // 追加で、コアシステムへの登録


            // インベントリ登録
            var result = RegisterInventory(commonParamsOnBoot, m, o);
            var inventoryManager = result.inventoryManager;
            var carryPreview = result.carryingItemPreview;

            var famObjArgs = new FamObjectArgs(o, inventoryManager, commonParamsOnBoot, placementDirection, conveyorTransportManager, workScheduler);
            // Activator.CreateInstance needs objectType to have a public constructor taking one
            // FamObjectArgs; otherwise it throws and no familiar is returned.
            var famObjClass = (FamObject)Activator.CreateInstance(objectType, new object[] { famObjArgs });

            if (t == FamType.Crafter || t == FamType.Summoner)
            {
                RegisterCrafter(CraftUIManager.Instance, famObjClass, collider);
            }
            if (t == FamType.Smelter)
            {
                RegisterSmelter(CraftUIManager.Instance, famObjClass, collider);
            }
            if (t == FamType.Caretaker)
            {
                RegisterCaretaker(CraftUIManager.Instance, famObjClass, collider);
            }

            if (t == FamType.Transporter)
            {
                // carryPreview is null when the instance has no ItemPreviewMono, and that null is
                // still handed to the transporter.
                RegisterTransporter(famObjClass, carryPreview);
            }

            return famObjClass;
        }

        /// <summary>
        /// インベントリの登録 （インベントリの中身が別のファミリアと混ざらないように、ファミリア専用のインスタンスをここで作る）
        /// </summary>
        private static (InventoryManager inventoryManager, CarryingItemPreview carryingItemPreview) RegisterInventory(FamCommonParamsOnBoot commonParamsOnBoot, InventoryUIManager uiManager, GameObject instance)
        {
            // The as-cast yields null for any window that is not an InventoryWindow, which the
            // next check turns into an exception.
            var window = uiManager.GetWindow() as ISelectableWindows.InventoryWindow;
            if (window == null)
            {
                throw new Exception("UI Manager has no inventory window:" + uiManager.GetWindow());
            }
            // A new InventoryManager per instance, named after the GameObject and sized by the
            // boot InventoryCells and CellCapacity, so familiars never share contents.
            var inv = new InventoryManager(
                instance.name,
                commonParamsOnBoot.InventoryCells,
                commonParamsOnBoot.CellCapacity,
                window,
                uiManager.ActiveInventoryToken
            );

            var preview = instance.GetComponentInChildren<Items.ItemPreviewMono>(true);
            CarryingItemPreview carryingItemPreview = null;
            if (preview != null)
            {
                carryingItemPreview = new CarryingItemPreview(preview);
            }
            return (inv, carryingItemPreview);
        }

        /// <summary>
        /// クラフト機能の登録（クリック送信機能の有効化のみ）
        /// </summary>
        private static void RegisterCrafter(CraftUIManager uiManager, FamObject famClass, Collider collider)
        {
            RegisterCraftClickReceiver(uiManager, famClass, collider);
        }

        /// <summary>
        /// 溶鉱炉機能の登録（クリック送信機能の有効化のみ）
        /// </summary>
        private static void RegisterSmelter(CraftUIManager uiManager, FamObject famClass, Collider collider)
        {
            RegisterCraftClickReceiver(uiManager, famClass, collider);
        }

        /// <summary>
        /// クラフト機能の登録
        /// </summary>
        private static void RegisterCraftClickReceiver(CraftUIManager uiManager, FamObject famClass, Collider collider)
        {
            // Without a collider there is nothing to click, so the familiar is created without a
            // receiver.
            if (collider == null) return;

            var go = collider.gameObject;
            var receiver = go.GetComponent<FamCraftClickReceiver>();
            // Reuses a receiver already on the collider's object instead of adding a second one,
            // then points it at the craft UI and this familiar.
            if (receiver == null)
            {
                receiver = go.AddComponent<FamCraftClickReceiver>();
            }
            receiver.SetUIManager(uiManager);
            receiver.SetMapObject(famClass);
        }

        /// <summary>
        /// 住人の登録(クリック受信機能だけ追加)
        /// </summary>
        private static void RegisterCaretaker(CraftUIManager uiManager, FamObject famClass, Collider collider)
        {
            RegisterCraftClickReceiver(uiManager, famClass, collider);
        }

        /// <summary>
        /// 運び手の登録
        /// </summary>
        private static void RegisterTransporter(FamObject famClass, CarryingItemPreview carryingItemPreview)
        {
            // A Transporter whose object class is not TransporterObject gets no preview.
            if (famClass is TransporterObject transporter)
            {
                transporter.SetCarryingItemPreview(carryingItemPreview);
            }
        }

    }
}
