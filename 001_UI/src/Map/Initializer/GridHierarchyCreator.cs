/*
 * Builds the GameObject hierarchy for one parent grid cell. It places a parent object at its world
 * position and a square of child anchor objects under a holder, and returns them with a lookup
 * from local child address to object. CreateGrid builds the parent first because the child builder
 * attaches its holder to it.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Map.Initializer
{
    public static class GridHierarchyCreator
    {
        /// <summary>
        /// Lifts child anchors just above the y = 0 plane that parents sit on.
        /// </summary>
        private const float ChildGridY = 0.0001f;

        /// <summary>
        ///     親グリッドを作成し、指定したアドレスを持つ親グリッドを返す
        /// </summary>
        public static (GameObject parent, Dictionary<Vector2Int, GameObject> childes) CreateGrid(
            float parentSize,
            Vector2Int parentAddress,
            int childCountPerSide
        )
        {
            var parent = CreateParentGrid(parentSize, parentAddress);
            var childes = CreateChildGrid(parent, parentSize, parentAddress, childCountPerSide);

            return (parent, childes);
        }

        /// <summary>
        ///     Childをparentの子として作成し、Address付きでDictに保存して返す
        /// </summary>
        private static Dictionary<Vector2Int, GameObject> CreateChildGrid(
            GameObject parent,
            float parentSize,
            Vector2Int parentAddress,
            int childCountPerSide
        )
        {
            var childes = new Dictionary<Vector2Int, GameObject>();
            // Children sit at the centres of equal cells. With parentSize 10 and 2 per side,
            // childSize is 5 and offsets are -2.5 and 2.5 around the parent centre.
            var offSet = parentSize / 2;
            var childSize = parentSize / childCountPerSide;
            // Repeats CreateParentGrid's placement because the loop below sets world positions,
            // not local ones.
            var parentOffset = new Vector3(parentAddress.x * parentSize, 0f, parentAddress.y * parentSize);

            var anchorsObj = new GameObject("ChildGridAnchors");
            anchorsObj.transform.SetParent(parent.transform);

            for (var x = 0; x < childCountPerSide; x++)
            for (var y = 0; y < childCountPerSide; y++)
            {
                var offsetX = x * childSize - offSet + childSize / 2;
                var offsetZ = y * childSize - offSet + childSize / 2;
                var obj = new GameObject();
                obj.transform.SetParent(anchorsObj.transform);
                obj.transform.position = parentOffset + new Vector3(offsetX, ChildGridY, offsetZ);
                var childAddress = new Vector2Int(x, y);
                // Keys run from 0 to childCountPerSide - 1 on each axis; a count of zero or less
                // adds no children.
                childes.Add(childAddress, obj);
                obj.name = new StringBuilder().Append("ChildGrid[").Append(childAddress.x).Append(',')
                    .Append(childAddress.y).Append(']').ToString();
            }

            return childes;
        }

        private static GameObject CreateParentGrid(float parentSize, Vector2Int gridAddress)
        {
            // World position is address times size on x and z, so address (2, -1) with size 10
            // sits at (20, 0, -10).
            var offset = new Vector3(gridAddress.x * parentSize, 0, gridAddress.y * parentSize);

            var obj = new GameObject
            {
                transform = { position = offset },
                name = new StringBuilder().Append("ParentGrid[").Append(gridAddress.x).Append(',')
                    .Append(gridAddress.y).Append(']').ToString()
            };

            return obj;
        }
    }
}
