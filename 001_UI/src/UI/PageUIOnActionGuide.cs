/*
 * A PageUI with no per-page setup: InitializePage returns a completed task, so InitializeAsync
 * walks through every page without waiting.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public class PageUIOnActionGuide : PageUI
    {
        [SerializeField] private Button _buttonClose;
        [SerializeField] private Image _imageBg;
        [SerializeField] private Transform _transformAnimTarget;

        protected override Cysharp.Threading.Tasks.UniTask InitializePage(int pageIndex, GameObject pageObject,
                                                      System.Threading.CancellationToken cancellationToken)
        {
            return Cysharp.Threading.Tasks.UniTask.CompletedTask;
        }
    }
}
