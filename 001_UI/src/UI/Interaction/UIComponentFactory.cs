/*
 * Builds UI clones that either join an input owner's router or are shown to carry no input. Owned
 * clones are instantiated under an inactive staging object, so they run no Awake or OnEnable while
 * staged. Initialize then binds generated owners, views, buttons and pointer operations to the
 * owner, and only after that is the clone activated. The owner token is re-validated at each
 * boundary, and a failure destroys or releases the half-built clone. Display clones skip ownership
 * and must pass ValidateDisplayTemplate, which rejects components that could take pointer, submit
 * or drag input. Addressable clones are built the same way but stay inactive until Publish.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace UI.Interaction
{
    /// <summary>Attribute for allowlisting display-only templates.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UIInputDisplayTemplateAttribute : Attribute
    {
    }

    /// <summary>Creation and validation helpers for detached generation-owned UI input components.</summary>
    public static class UIInputFactory
    {
        /// <summary>Clones a detached component, validates it and publishes its active hierarchy.</summary>
        public static T Create<T>(UIInputOwner owner, T template, Transform parent, bool worldPositionStays = false) where T : Component
        {
            // The no-op delegate routes through the configuring overload with setActive left true,
            // so the clone is returned active.
            return Create(owner, template, parent, _ => { }, worldPositionStays);
        }

        /// <summary>Creates a detached component, fully configures the clone before validation, initialization and publication.</summary>
        public static T Create<T>(UIInputOwner owner, T template, Transform parent, Action<T> configure, bool worldPositionStays = false, bool setActive = true) where T : Component
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            // Validation runs before anything is instantiated, so a stale owner fails without
            // creating objects.
            owner.Validate();
            if (!template) throw new ArgumentNullException(nameof(template));
            if (!parent) throw new ArgumentNullException(nameof(parent));
            if (configure == null) throw new ArgumentNullException(nameof(configure));
            // The staging object is deactivated before instantiating into it; children of an
            // inactive object are inactive in the hierarchy, so Unity does not yet call Awake or
            // OnEnable on the clone.
            var staging = new GameObject("UIInputFactoryStaging");
            staging.SetActive(false);
            T instance = null;
            try
            {
                instance = UnityEngine.Object.Instantiate(template, staging.transform, false);
                // Deactivating the clone itself keeps it inactive once it leaves staging; without
                // this, reparenting under an active parent would activate it before Initialize and
                // configure run.
                instance.gameObject.SetActive(false);
                instance.transform.SetParent(parent, worldPositionStays);
                Initialize(owner, instance.gameObject);
                configure(instance);
                // Configure is caller code that may touch other UI, so the owner is checked again
                // before the clone becomes active.
                owner.Validate();
                // With setActive false the caller gets an initialized but inactive clone and has
                // to activate it later.
                instance.gameObject.SetActive(setActive);
                return instance;
            }
            catch
            {
                // An exception from any step, including configure or the second validation,
                // destroys the partly built clone before rethrowing; the finally block removes the
                // staging object on both paths.
                if (instance) Destroy(instance.gameObject);
                throw;
            }
            finally { Destroy(staging); }
        }

        /// <summary>Creates a display clone after validating that the template holds no input components.</summary>
        public static T CreateDisplay<T>(this T template, Transform parent, bool worldPositionStays = false) where T : Component
        {
            if (!template) throw new ArgumentNullException(nameof(template));
            if (!parent) throw new ArgumentNullException(nameof(parent));
            // The template is validated rather than the clone, so a rejected template creates
            // nothing.
            ValidateDisplayTemplate(template.gameObject);
            return UnityEngine.Object.Instantiate(template, parent, worldPositionStays);
        }

        /// <summary>Creates a display clone without attaching generation ownership.</summary>
        public static GameObject CreateDisplay(GameObject template, Transform parent, bool worldPositionStays = false)
        {
            return CreateDisplay(template.transform, parent, worldPositionStays).gameObject;
        }

        /// <summary>Validates that a display template cannot open cursor blockers or pointer input.</summary>
        public static void ValidateDisplayTemplate(GameObject template)
        {
            if (!template) throw new ArgumentNullException(nameof(template));
            // Passing true includes inactive descendants, so a disabled input child in the
            // template is still rejected.
            var components = template.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                var c = components[i];
                // A plain Selectable with interactable off is exempt and skips every later check.
                // The operation button, toggle and slider variants are excluded from this
                // exemption, so they fall through and are rejected as Selectables even when not
                // interactable.
                if (c is UnityEngine.UI.Selectable selectable && !selectable.interactable &&
                    !(c is UIOperationButton) && !(c is UIOperationToggle) && !(c is UIOperationSlider))
                    continue;
                if (c is IUIInputGeneratedOwner)
                    throw new InvalidOperationException(
                        "Display templates cannot contain owned generation sources: " + c.GetType().FullName);
                // EventTrigger gets its own branch because it implements the pointer handler
                // interfaces tested below. An EventTrigger whose entries are only PointerEnter and
                // PointerExit is accepted, and any other entry throws.
                if (c is UnityEngine.EventSystems.EventTrigger trigger)
                {
                    foreach (var entry in trigger.triggers)
                        if (entry.eventID != UnityEngine.EventSystems.EventTriggerType.PointerEnter &&
                            entry.eventID != UnityEngine.EventSystems.EventTriggerType.PointerExit)
                            throw new InvalidOperationException(
                                "Display templates cannot contain input events: " + entry.eventID);
                }
                else if (c is UnityEngine.UI.Selectable || c is UIActionTarget || c is UIShortcutButton ||
                    c is UICancelTarget || c is UIFullscreenBlocker || c is UIPointerOperation ||
                    c is UnityEngine.EventSystems.IPointerClickHandler ||
                    c is UnityEngine.EventSystems.IPointerDownHandler ||
                    c is UnityEngine.EventSystems.IPointerUpHandler ||
                    c is UnityEngine.EventSystems.IInitializePotentialDragHandler ||
                    c is UnityEngine.EventSystems.IBeginDragHandler || c is UnityEngine.EventSystems.IDragHandler ||
                    c is UnityEngine.EventSystems.IEndDragHandler || c is UnityEngine.EventSystems.IDropHandler ||
                    c is UnityEngine.EventSystems.ISubmitHandler || c is UnityEngine.EventSystems.IMoveHandler ||
                    c is UnityEngine.EventSystems.IScrollHandler)
                    throw new InvalidOperationException(
                        "Display templates cannot contain input operations: " + c.GetType().FullName);
            }
        }

        /// <summary>Clones a detached template, initializes its views and publishes the active clone.</summary>
        public static GameObject Create(UIInputOwner owner, GameObject template, Transform parent,
            bool worldPositionStays = false)
        {
            // Delegates to the generic overload with Transform as the component type, so the
            // GameObject path gets the same staging, initialization and activation.
            return Create(owner, template.transform, parent, worldPositionStays).gameObject;
        }

        /// <summary>Creates and initializes an Addressable UI clone before it becomes a child of <paramref name="parent"/>.</summary>
        public static async UniTask<GameObject> CreateAddressableAsync(UIInputOwner owner, string address, Transform parent, CancellationToken cancellationToken)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            owner.Validate();
            if (!parent) throw new ArgumentNullException(nameof(parent));
            // The staging object is inactive and placed under parent before the load, so the
            // loaded instance sits in parent's hierarchy without running Awake or OnEnable while
            // the load is awaited.
            var staging = new GameObject("UIInputAddressableStaging");
            staging.SetActive(false);
            staging.transform.SetParent(parent, false);
            GameObject instance = null;
            try
            {
                instance = await AddressableSystems.AddressablesLoader.InstantiateAsync(address, staging.transform, cancellationToken);
                // Cancellation is checked again after the await, so a load that finishes after
                // cancellation is still discarded through the catch block.
                cancellationToken.ThrowIfCancellationRequested();
                // The owner may have been invalidated while the load was pending, so it is
                // validated before the clone is touched.
                owner.Validate();
                // The clone is deactivated before it leaves staging, so the method returns an
                // inactive object and Publish is needed to show it.
                instance.SetActive(false);
                Initialize(owner, instance);
                // The clone becomes a direct child of parent only after Initialize has bound it to
                // the owner.
                instance.transform.SetParent(parent, false);
                return instance;
            }
            catch
            {
                // A loaded instance is handed back through ReleaseInstance rather than destroyed;
                // if the load itself threw, instance is still null and nothing is released.
                if (instance) AddressableSystems.AddressablesLoader.ReleaseInstance(instance);
                throw;
            }
            finally { Destroy(staging); }
        }

        /// <summary>Publishes an initialized Addressable clone without changing its placement parent.</summary>
        public static void Publish(UIInputOwner owner, GameObject instance)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            owner.Validate();
            if (!instance) throw new ArgumentNullException(nameof(instance));
            // The owner check makes publication fail if the owner's router or coordinator changed
            // since the clone was initialized.
            instance.SetActive(true);
        }

        /// <summary>Initializes facade-created components in a detached instance without publishing it.</summary>
        public static void Initialize(UIInputOwner owner, GameObject instance)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            owner.Validate();
            if (!instance) throw new ArgumentNullException(nameof(instance));
            // Generated owners are initialized before views and buttons are wired; every
            // MonoBehaviour in the tree, inactive ones included, that implements
            // IUIInputGeneratedOwner receives the owner.
            foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour is IUIInputGeneratedOwner generatedOwner)
                    generatedOwner.InitializeGenerationOwner(owner);
            }

            // Each view except the owner's own is recorded as a generated child of the owner's
            // view, so InvalidatePointerContext on the owner reaches it, and is then initialized
            // with the owner's router, canvas and raycaster.
            foreach (var child in instance.GetComponentsInChildren<UIInputView>(true))
            {
                child.AttachGenerationOwner(owner);
                child.Initialize(owner.Router, owner.Canvas, owner.Raycaster);
            }

            foreach (var button in instance.GetComponentsInChildren<UIOperationButton>(true))
            {
                // A button that no view has bound yet is bound directly to the owner's view with
                // no context owner.
                if (!button.InputView)
                    button.InitializeGenerated(owner, null);
                // Buttons already bound, for example through a view's Initialize, must share the
                // owner's router; the exception makes Create destroy the whole clone.
                if (button.InputView.Router != owner.Router)
                    throw new InvalidOperationException("Generated button belongs to a different input router: " + button.name);
            }
            foreach (var operation in instance.GetComponentsInChildren<UIPointerOperation>(true))
            {
                // Pointer operations follow the same rule: unbound ones join the owner's view, and
                // a mismatched router throws.
                if (!operation.InputView) operation.InitializeDynamic(owner.View);
                if (operation.InputView.Router != owner.Router)
                    throw new InvalidOperationException("Generated pointer operation belongs to a different input router: " + operation.name);
            }
        }

        private static void Destroy(GameObject instance)
        {
            // Deferred Destroy cannot be used outside play mode, so DestroyImmediate is used
            // there.
            if (Application.isPlaying) UnityEngine.Object.Destroy(instance);
            else UnityEngine.Object.DestroyImmediate(instance);
        }
    }

    /// <summary>Non-serializable owner token validated at each facade-created input component boundary.</summary>
    public sealed class UIInputOwner
    {
        private readonly UIInputView _view;
        /// <summary>
        /// The router is captured at construction; because Validate compares it with the view's
        /// current router, re-initializing the view with another router invalidates every token
        /// issued earlier.
        /// </summary>
        private readonly UIShortcutRouter _router;
        internal UIInputOwner(UIInputView view)
        {
            _view = view;
            _router = view.Router;
        }

        /// <summary>
        /// Every accessor validates first, so a stale token cannot hand out the view or its render
        /// dependencies.
        /// </summary>
        internal UIInputView View { get { Validate(); return _view; } }

        internal UIShortcutRouter Router { get { Validate(); return _router; } }
        internal Canvas Canvas { get { Validate(); return _view.Canvas; } }
        internal UnityEngine.UI.GraphicRaycaster Raycaster { get { Validate(); return _view.Raycaster; } }

        internal void Validate()
        {
            // The token is live only while the view, its canvas and raycaster exist, the view
            // still uses the captured router, and the current coordinator uses that same router.
            if (!_view || !_view.Canvas || !_view.Raycaster || _router == null || _view.Router != _router ||
                !UIInputCoordinator.Current || UIInputCoordinator.Current.Router != _router)
                throw new InvalidOperationException("UI generation owner is no longer initialized.");
        }
    }
}
