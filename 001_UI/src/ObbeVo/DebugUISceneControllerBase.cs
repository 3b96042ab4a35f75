/*
 * Base MonoBehaviour that gives a DebugUITemplateController a scene-specific title and button
 * columns. Start launches ConfigureAsync with a token that is cancelled when this object is
 * destroyed. ConfigureAsync returns at once when debug commands are disabled. Otherwise it waits
 * for the boot loader's initialization, finds the template controller, then calls Configure.
 * Subclasses supply Title and CreateExecutionColumns, usually built with the Column helper.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Scene;
using Initializer = Scene.Initializer;
using UnityEngine;

namespace ObbeVo
{
    // シーン責務ごとのDebugUI起動を司る基底。
    public abstract class DebugUISceneControllerBase : MonoBehaviour
    {
        [SerializeField]
        private DebugUITemplateController _templateController;

        protected abstract string Title { get; }
        protected abstract IEnumerable<DebugUIExecutionColumn> CreateExecutionColumns();

        private void Start()
        {
            ConfigureAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        private async UniTaskVoid ConfigureAsync(System.Threading.CancellationToken ct)
        {
            if (!BaseSystem.BuildDefinition.IsDebugCommandEnabled())
            {
                return;
            }

            try
            {
                await Initializer.OnBootLoader.InitializationTask;
                // Stops here if this object was destroyed while boot was still running; the
                // resulting OperationCanceledException is caught below without logging.
                ct.ThrowIfCancellationRequested();

                ResolveTemplateController();
                if (!_templateController)
                {
                    Debug.LogError("DebugUITemplateController is missing in this scene.", this);
                    return;
                }

                // Columns are created only here, after boot has finished, so subclass units are
                // constructed only once boot initialization is complete.
                _templateController.Configure(Title, CreateExecutionColumns());
            }
            catch (Initializer.BootInitializationException)
            {
                // ブート失敗時、Debugは静かに抜ける。
            }
            catch (System.OperationCanceledException)
            {
                // 破棄またはアプリケーション終了。
            }
            catch (System.Exception exception)
            {
                // Every other failure, including one thrown while building columns, is logged
                // against this object instead of escaping the forgotten task.
                Debug.LogException(exception, this);
            }
        }

        protected static DebugUIExecutionColumn Column(
            string header,
            params DebugUIExecutionUnit[] units)
        {
            return new DebugUIExecutionColumn(header, units);
        }

        /// <summary>
        /// Lookup order: the serialized field, then this object's children including inactive ones,
        /// then the first instance found anywhere, inactive objects included. The field may stay
        /// null, and ConfigureAsync reports that.
        /// </summary>
        private void ResolveTemplateController()
        {
            if (_templateController)
            {
                return;
            }

            _templateController = GetComponentInChildren<DebugUITemplateController>(true);
            if (_templateController)
            {
                return;
            }

            _templateController = FindFirstObjectByType<DebugUITemplateController>(FindObjectsInactive.Include);
        }
    }
}
