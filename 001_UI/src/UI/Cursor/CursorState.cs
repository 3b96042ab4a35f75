/*
 * Value type describing how the cursor should look: default or custom sprite, the impossible
 * marker, an item count, a placement preview and a manipulate effect. The constructor is private,
 * so instances start from Default or WithCursorSprite and callers then edit the public fields.
 */
using System;
using UnityEngine;

namespace UI.Cursor
{
        /// <summary>
        /// A mutable struct, so each factory result is an independent copy that callers can change
        /// field by field.
        /// </summary>
        public struct CursorState:IEquatable<CursorState>
        {
                public bool showDefaultCursor;//ゲーム内で設定したカーソルを表示するか

                public Sprite cursorSprite;//カーソルのスプライト //背景を透過していない右クリックなどのアイコンはここに
                public bool showSprite;
                
                public bool showImpossibleImage;//カーソルの横のさせませんアイコンを表示するか

                /// <summary>
                /// The count text is shown only when showCount is set; itemCountString is passed on
                /// as given.
                /// </summary>
                public bool showCount;
                public string itemCountString;
                
                /// <summary>
                /// previewPrefab is carried and compared for equality, but nothing in this struct
                /// reads it otherwise.
                /// </summary>
                public bool showPreview;
                public GameObject previewPrefab;

                public bool showManipulateEffect;
                
                private CursorState (bool showDefaultCursor=true, Sprite sprite = null, bool showSprite = false, bool showImpossibleImage = false,
                        bool showCount = false,string countString="", bool showPreview = false, GameObject previewPrefab = null,bool showManipulateEffect = false
                ){
                        this.showDefaultCursor = showDefaultCursor;
                        
                        cursorSprite = sprite;
                        this.showSprite = showSprite;
                        
                        this.showImpossibleImage = showImpossibleImage;
                        
                        this.showCount = showCount;
                        this.itemCountString = countString;
                        
                        this.showPreview = showPreview;
                        this.previewPrefab = previewPrefab;

                        this.showManipulateEffect = showManipulateEffect;
                }

                /// <summary>
                /// Built fresh on each access, so changing the returned value never affects later
                /// callers. It shows the default cursor with every optional element off.
                /// </summary>
                public static CursorState Default => 
                        new CursorState(true, null,true, false, false, ""
                                ,false); 

                /// <summary>
                /// Hides the default cursor and shows the given sprite; every other field keeps
                /// Default's value.
                /// </summary>
                public static CursorState WithCursorSprite(Sprite sprite)
                {
                        var state = Default;

                        state.showSprite = true;
                        state.showDefaultCursor = false;
                        state.cursorSprite = sprite;

                        return state;
                }

                public override bool Equals(object obj)
                {
                        return obj is CursorState state &&
                               Equals(state);
                }
                
                /// <summary>
                /// CursorViewSwitcher uses this to skip applying a state that equals its cached
                /// one.
                /// </summary>
                public bool Equals(CursorState other)
                {
                        return 
                                Equals(cursorSprite, other.cursorSprite) &&
                                showSprite == other.showSprite &&
                                showImpossibleImage == other.showImpossibleImage &&
                                showCount == other.showCount &&
                                itemCountString == other.itemCountString &&
                                showPreview == other.showPreview &&
                                Equals(previewPrefab, other.previewPrefab) &&
                                showManipulateEffect == other.showManipulateEffect;
                }

                /// <summary>
                /// Hashes the same fields Equals compares, keeping the two consistent.
                /// </summary>
                public override int GetHashCode()
                {
                        return HashCode.Combine(
                                cursorSprite,
                                showSprite,
                                showImpossibleImage,
                                showCount,
                                itemCountString,
                                showPreview,
                                previewPrefab,
                                showManipulateEffect
                        );
                }
                
        }
}
