/*
 * Builds an update order for conveyor cells from their connections. Rebuild drops null and
 * repeated cells and sorts the rest by address and direction to fix their indices. It turns the
 * connections into deduplicated edge lists and finds strongly connected components with a
 * non-recursive Tarjan search. It then lists the components so that each one comes before the
 * components that feed it. It also keeps the terminal connections whose ends are all non-null,
 * sorted by source cell, and records which components hold a cycle for IsCyclicConnection. The
 * working lists and arrays are reused between calls.
 */
using System;
using System.Collections.Generic;

namespace Map.FieldItem
{
    /// <summary>
    /// 接続関係から強連結成分を求め、下流優先の更新順を作る搬送計画
    /// </summary>
    public sealed class ConveyorTransportPlan
    {
        public IReadOnlyList<ConveyorRouteCell> OrderedCells => _orderedCells;
        public IReadOnlyList<ConveyorTerminalConnection> TerminalConnections => _terminalConnections;

        /// <summary>
        /// Must run before OrderedCells, TerminalConnections or IsCyclicConnection are read, and
        /// each call discards the previous result.
        /// </summary>
        public void Rebuild(
            IReadOnlyList<ConveyorRouteCell> cells,
            IReadOnlyList<ConveyorTransportConnection> connections,
            IReadOnlyList<ConveyorTerminalConnection> terminalConnections)
        {
            _orderedCells.Clear();
            _sortedCells.Clear();
            _terminalConnections.Clear();
            _cellIndices.Clear();

            for (int i = 0; i < cells.Count; i++)
            {
                ConveyorRouteCell cell = cells[i];
                // -1 is a placeholder that is replaced once the cell's sorted position is known.
                if (cell != null && !_cellIndices.ContainsKey(cell))
                {
                    _sortedCells.Add(cell);
                    _cellIndices.Add(cell, -1);
                }
            }

            // Sorting gives each cell a stable index whatever the input order, which keeps the DFS
            // and the tie-breaking deterministic.
            _sortedCells.Sort(CompareCells);
            for (int i = 0; i < _sortedCells.Count; i++)
            {
                _cellIndices[_sortedCells[i]] = i;
            }

            PrepareAdjacency(_sortedCells.Count);
            for (int i = 0; i < connections.Count; i++)
            {
                ConveyorTransportConnection connection = connections[i];
                // Connections touching a cell outside this set are skipped, and a repeated
                // connection adds only one edge.
                if (!_cellIndices.TryGetValue(connection.Source, out int sourceIndex)
                    || !_cellIndices.TryGetValue(connection.Destination, out int destinationIndex))
                {
                    continue;
                }

                List<int> outgoingEdges = _outgoing[sourceIndex];
                if (!outgoingEdges.Contains(destinationIndex))
                {
                    outgoingEdges.Add(destinationIndex);
                }
            }

            for (int i = 0; i < _sortedCells.Count; i++)
            {
                // Sorted edge lists make the DFS visit destinations in index order.
                _outgoing[i].Sort();
            }

            BuildStronglyConnectedComponents();
            BuildDownstreamFirstOrder();

            for (int i = 0; i < terminalConnections.Count; i++)
            {
                ConveyorTerminalConnection connection = terminalConnections[i];
                if (connection.SourceCell != null && connection.Source != null && connection.Destination != null)
                {
                    _terminalConnections.Add(connection);
                }
            }
            _terminalConnections.Sort(CompareTerminalConnections);
        }

        /// <summary>
        /// True only when both cells were in the last Rebuild and share a component that holds a
        /// cycle; a cell that is not known gives false.
        /// </summary>
        public bool IsCyclicConnection(ConveyorRouteCell source, ConveyorRouteCell destination)
        {
            if (!_cellIndices.TryGetValue(source, out int sourceIndex)
                || !_cellIndices.TryGetValue(destination, out int destinationIndex))
            {
                return false;
            }

            int componentIndex = _componentIndices[sourceIndex];
            return componentIndex == _componentIndices[destinationIndex] && _cyclicComponents[componentIndex];
        }

        /// <summary>
        /// Reuses the edge lists and grows the Tarjan arrays only when they are too small, then
        /// marks the first cellCount nodes unvisited with -1.
        /// </summary>
        private void PrepareAdjacency(int cellCount)
        {
            while (_outgoing.Count < cellCount)
            {
                _outgoing.Add(new List<int>(3));
            }
            for (int i = 0; i < _outgoing.Count; i++)
            {
                _outgoing[i].Clear();
            }

            if (_tarjanIndices.Length < cellCount)
            {
                _tarjanIndices = new int[cellCount];
                _lowLinks = new int[cellCount];
                _componentIndices = new int[cellCount];
                _onTarjanStack = new bool[cellCount];
            }

            for (int i = 0; i < cellCount; i++)
            {
                _tarjanIndices[i] = -1;
                _lowLinks[i] = -1;
                _componentIndices[i] = -1;
                _onTarjanStack[i] = false;
            }
        }

        /// <summary>
        /// After the search each component is sorted so its first member is its smallest index. A
        /// component counts as cyclic when it has several members, or one member with an edge to
        /// itself.
        /// </summary>
        private void BuildStronglyConnectedComponents()
        {
            _components = new List<List<int>>();
            _tarjanStack.Clear();
            _tarjanDfsStack.Clear();
            _nextTarjanIndex = 0;
            for (int i = 0; i < _sortedCells.Count; i++)
            {
                if (_tarjanIndices[i] < 0)
                {
                    StrongConnectWithoutRecursion(i);
                }
            }

            if (_cyclicComponents.Length < _components.Count)
            {
                _cyclicComponents = new bool[_components.Count];
            }
            for (int i = 0; i < _components.Count; i++)
            {
                List<int> component = _components[i];
                component.Sort();
                bool isCyclic = component.Count > 1;
                if (!isCyclic && component.Count == 1)
                {
                    int cellIndex = component[0];
                    isCyclic = _outgoing[cellIndex].Contains(cellIndex);
                }
                _cyclicComponents[i] = isCyclic;
            }
        }

        /// <summary>
        /// startNodeをルートとしたDFSを明示スタックで実行し、再帰しない
        /// 次に調べる出力接続位置をフレームに保持する
        /// </summary>
        private void StrongConnectWithoutRecursion(int startNode)
        {
            InitializeNode(startNode);
            _tarjanDfsStack.Push(new TarjanDfsFrame(startNode, -1));
            while (_tarjanDfsStack.Count > 0)
            {
                // TarjanDfsFrame is a struct, so the popped copy is advanced and pushed back
                // before any child frame, which keeps the child on top.
                TarjanDfsFrame frame = _tarjanDfsStack.Pop();
                int node = frame.Node;
                List<int> outgoingEdges = _outgoing[node];
                if (frame.NextDestinationIndex < outgoingEdges.Count)
                {
                    int destination = outgoingEdges[frame.NextDestinationIndex];
                    frame.NextDestinationIndex++;
                    _tarjanDfsStack.Push(frame);
                    // An unvisited destination gets a number and a frame above its parent; one
                    // already on the Tarjan stack lowers this node's low link to its index.
                    if (_tarjanIndices[destination] < 0)
                    {
                        InitializeNode(destination);
                        _tarjanDfsStack.Push(new TarjanDfsFrame(destination, node));
                    }
                    else if (_onTarjanStack[destination])
                    {
                        _lowLinks[node] = Math.Min(_lowLinks[node], _tarjanIndices[destination]);
                    }
                    continue;
                }

                // Once all edges are done, the node passes its low link to its parent, in place of
                // the update that would follow a recursive call.
                if (frame.ParentNode >= 0)
                {
                    _lowLinks[frame.ParentNode] = Math.Min(_lowLinks[frame.ParentNode], _lowLinks[node]);
                }

                // Only a node whose low link still equals its own index roots a component; other
                // nodes stay on the Tarjan stack.
                if (_lowLinks[node] != _tarjanIndices[node])
                {
                    continue;
                }

                // Nodes are popped down to the root, and component numbers are assigned in
                // completion order.
                int componentIndex = _components.Count;
                List<int> component = new List<int>();
                int member;
                do
                {
                    member = _tarjanStack.Pop();
                    _onTarjanStack[member] = false;
                    _componentIndices[member] = componentIndex;
                    component.Add(member);
                }
                while (member != node);
                _components.Add(component);
            }
        }

        /// <summary>
        /// Gives the node the next DFS number as both its index and its low link.
        /// </summary>
        private void InitializeNode(int node)
        {
            _tarjanIndices[node] = _nextTarjanIndex;
            _lowLinks[node] = _nextTarjanIndex;
            _nextTarjanIndex++;
            _tarjanStack.Push(node);
            _onTarjanStack[node] = true;
        }

        /// <summary>
        /// Orders the components so that each one comes after every component it sends items to.
        /// For each cross-component edge, the source's count rises and the source is listed under
        /// the destination. For example, a singleton chain A to B to C gives counts A 1, B 1 and C
        /// 0, so the order is C, B, A.
        /// </summary>
        private void BuildDownstreamFirstOrder()
        {
            if (_components.Count == 0)
            {
                return;
            }

            List<int>[] downstream = new List<int>[_components.Count];
            int[] indegree = new int[_components.Count];
            for (int i = 0; i < downstream.Length; i++)
            {
                downstream[i] = new List<int>();
            }

            HashSet<long> addedEdges = new HashSet<long>();
            for (int source = 0; source < _sortedCells.Count; source++)
            {
                int sourceComponent = _componentIndices[source];
                List<int> outgoingEdges = _outgoing[source];
                for (int i = 0; i < outgoingEdges.Count; i++)
                {
                    int destinationComponent = _componentIndices[outgoingEdges[i]];
                    if (sourceComponent == destinationComponent)
                    {
                        continue;
                    }
                    // The source is in the high 32 bits and the destination in the low 32, so each
                    // component pair counts once; the uint cast stops sign extension.
                    long edgeKey = ((long)sourceComponent << 32) | (uint)destinationComponent;
                    if (addedEdges.Add(edgeKey))
                    {
                        indegree[sourceComponent]++;
                        downstream[destinationComponent].Add(sourceComponent);
                    }
                }
            }

            // Among ready components, the one holding the smallest cell index, which is the
            // earliest in address order, goes first.
            SortedSet<int> ready = new SortedSet<int>(new ComponentComparer(_components));
            for (int i = 0; i < indegree.Length; i++)
            {
                if (indegree[i] == 0)
                {
                    ready.Add(i);
                }
            }

            while (ready.Count > 0)
            {
                int componentIndex = ready.Min;
                ready.Remove(componentIndex);
                List<int> component = _components[componentIndex];
                for (int i = 0; i < component.Count; i++)
                {
                    // A component's cells, cycles included, are emitted together in address order.
                    _orderedCells.Add(_sortedCells[component[i]]);
                }

                List<int> nextComponents = downstream[componentIndex];
                for (int i = 0; i < nextComponents.Count; i++)
                {
                    int nextComponent = nextComponents[i];
                    indegree[nextComponent]--;
                    if (indegree[nextComponent] == 0)
                    {
                        ready.Add(nextComponent);
                    }
                }
            }
        }

        /// <summary>
        /// Orders by x, then y of GlobalAddress, then by GoingDirection as an int; nulls sort
        /// first.
        /// </summary>
        private static int CompareCells(ConveyorRouteCell x, ConveyorRouteCell y)
        {
            if (x == y)
            {
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (y == null)
            {
                return 1;
            }

            int addressOrder = CompareAddresses(x.GlobalAddress, y.GlobalAddress);
            if (addressOrder != 0)
            {
                return addressOrder;
            }
            return ((int)x.GoingDirection).CompareTo((int)y.GoingDirection);
        }

        private static int CompareTerminalConnections(ConveyorTerminalConnection x, ConveyorTerminalConnection y)
        {
            return CompareCells(x.SourceCell, y.SourceCell);
        }

        private static int CompareAddresses(UnityEngine.Vector2Int x, UnityEngine.Vector2Int y)
        {
            int xOrder = x.x.CompareTo(y.x);
            return xOrder != 0 ? xOrder : x.y.CompareTo(y.y);
        }

        private readonly List<ConveyorRouteCell> _orderedCells = new List<ConveyorRouteCell>();
        private readonly List<ConveyorRouteCell> _sortedCells = new List<ConveyorRouteCell>();
        private readonly List<ConveyorTerminalConnection> _terminalConnections = new List<ConveyorTerminalConnection>();
        private readonly Dictionary<ConveyorRouteCell, int> _cellIndices = new Dictionary<ConveyorRouteCell, int>();
        private readonly List<List<int>> _outgoing = new List<List<int>>();
        private readonly Stack<int> _tarjanStack = new Stack<int>();
        private readonly Stack<TarjanDfsFrame> _tarjanDfsStack = new Stack<TarjanDfsFrame>();
        private int[] _tarjanIndices = Array.Empty<int>();
        private int[] _lowLinks = Array.Empty<int>();
        private int[] _componentIndices = Array.Empty<int>();
        private bool[] _onTarjanStack = Array.Empty<bool>();
        /// <summary>
        /// Only grows, so entries past the current component count are left over from earlier
        /// builds.
        /// </summary>
        private bool[] _cyclicComponents = Array.Empty<bool>();
        private int _nextTarjanIndex;
        /// <summary>
        /// Replaced on each build; component numbers index it, _cyclicComponents and the downstream
        /// arrays.
        /// </summary>
        private List<List<int>> _components;

        /// <summary>
        /// DFSフレーム：ノード、親ノード、次に調べる出力接続位置を持つ
        /// </summary>
        private struct TarjanDfsFrame
        {
            public TarjanDfsFrame(int node, int parentNode)
            {
                Node = node;
                ParentNode = parentNode;
                NextDestinationIndex = 0;
            }

            public int Node { get; }
            public int ParentNode { get; }
            public int NextDestinationIndex { get; set; }
        }

        /// <summary>
        /// Compares components by their first member, which was sorted to be the smallest, and uses
        /// the component number to break ties.
        /// </summary>
        private sealed class ComponentComparer : IComparer<int>
        {
            private readonly IReadOnlyList<List<int>> _components;

            public ComponentComparer(IReadOnlyList<List<int>> components)
            {
                _components = components;
            }

            public int Compare(int x, int y)
            {
                if (x == y)
                {
                    return 0;
                }

                int leftOrder = _components[x][0].CompareTo(_components[y][0]);
                return leftOrder != 0 ? leftOrder : x.CompareTo(y);
            }
        }
    }
}
