/*
 * Value types for opening the encyclopedia. A request names a page, an optional target ID with an
 * intent, and whether to return to pact selection. A handle pairs a spawned root with its
 * controller. The static members are shorthand for common requests.
 */
using UnityEngine;

namespace UI.Encyclopedia
{
    public readonly struct EncyclopediaOpenRequest
    {
        public EncyclopediaOpenRequest(
            EncyclopediaPageID page,
            string targetID = null,
            EncyclopediaTargetIntent targetIntent = EncyclopediaTargetIntent.None,
            bool returnToPactSelection = false)
        {
            Page = page;
            TargetID = targetID;
            TargetIntent = targetIntent;
            ReturnToPactSelection = returnToPactSelection;
        }

        public EncyclopediaPageID Page { get; }
        public string TargetID { get; }
        public EncyclopediaTargetIntent TargetIntent { get; }
        public bool ReturnToPactSelection { get; }
        /// <summary>
        /// Each static property builds a new request on every access; only IndexFromPact sets the
        /// return flag.
        /// </summary>
        public static EncyclopediaOpenRequest IndexFromPact =>
            new(EncyclopediaPageID.Index, returnToPactSelection: true);
        public static EncyclopediaOpenRequest Index =>
            new(EncyclopediaPageID.Index);
        public static EncyclopediaOpenRequest Pact =>
            new(EncyclopediaPageID.Pact);
        public static EncyclopediaOpenRequest Item =>
            new(EncyclopediaPageID.Item);
        public static EncyclopediaOpenRequest Tax =>
            new(EncyclopediaPageID.Tax);
        public static EncyclopediaOpenRequest Fam =>
            new(EncyclopediaPageID.Fam);
        /// <summary>
        /// FocusPact and FocusFam pass ListFocus, ExpandPact passes DirectExpand, and the Fam
        /// target is a catalyst item ID.
        /// </summary>
        public static EncyclopediaOpenRequest FocusPact(string pactID) =>
            new(EncyclopediaPageID.Pact, pactID, EncyclopediaTargetIntent.ListFocus);
        public static EncyclopediaOpenRequest ExpandPact(string pactID) =>
            new(EncyclopediaPageID.Pact, pactID, EncyclopediaTargetIntent.DirectExpand);
        public static EncyclopediaOpenRequest FocusFam(string catalystItemID) =>
            new(EncyclopediaPageID.Fam, catalystItemID, EncyclopediaTargetIntent.ListFocus);
    }

    public readonly struct EncyclopediaInstanceHandle
    {
        public EncyclopediaInstanceHandle(GameObject root, IEncyclopediaUIInstance controller)
        {
            Root = root;
            Controller = controller;
        }

        public GameObject Root { get; }
        public IEncyclopediaUIInstance Controller { get; }
        /// <summary>
        /// Root uses Unity's bool check, so a destroyed root invalidates the handle even while a
        /// controller is still set.
        /// </summary>
        public bool IsValid => Root && Controller != null;
    }
}
