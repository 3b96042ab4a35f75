/*
 * Base for click receivers that need a map object and a window UI manager; two flags record
 * whether each setter has run.
 */
using System;
using UI;
using UI.SelectableWindow.Managers;
using UnityEngine;


namespace Map.MapObjects.Mono
{
    /// <summary>
    ///  MapObjectクリックを受け取るクラスの基底クラスです。
    /// </summary>
    public class ObjectClickReceiverBase : MonoBehaviour
    {
        private bool _isSetMapObject;
        protected Map.MapObjects.PureClass.MapObject mapObjectClass;
        private bool _isSetUIManager;
        protected WindowUIManagerBase uiManager;

        /// <summary>
        /// Either returns true or throws with both flags in the message; it never returns false.
        /// </summary>
        protected bool IsSet()
        {
            if (!_isSetMapObject || !_isSetUIManager)
            {
                throw new Exception("Shop not set:" + _isSetMapObject.ToString() + "/" + _isSetUIManager.ToString());
            }
            return true;
        }

        public virtual void SetMapObject(PureClass.MapObject mapObject)
        {
            // Passing null still marks the map object as set.
            mapObjectClass = mapObject;
            _isSetMapObject = true;
        }

        public virtual void SetUIManager(WindowUIManagerBase uiManagerToSet)
        {
            uiManager = uiManagerToSet;
            _isSetUIManager = true;
        }
    }
}
