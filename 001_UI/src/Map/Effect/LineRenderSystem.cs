/*
 * Draws LineRenderer lines from one Addressables prefab, reusing instances through a static pool
 * shared by every LineRenderSystem. Render places a two-point line that stays until this
 * instance's lines are returned. RenderPolyline reuses a single line object per instance and fades
 * it out after a delay. RenderSegments first returns every line the instance holds, then draws one
 * line per segment and fades them all together. Version counters are captured before each await
 * and checked afterwards. Any load, fade or draw that a later call, DisposeLines or ClearPool has
 * overtaken gives its line back instead of touching the current state.
 */
using System.Collections.Generic;
using AddressableSystems;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Map.Effect
{
    public class LineRenderSystem
    {
        public readonly struct LineSegment
        {
            public readonly Vector3 From;
            public readonly Vector3 To;

            public LineSegment(Vector3 from, Vector3 to)
            {
                From = from;
                To = to;
            }
        }

        /// <summary>
        /// Lines this instance currently owns; ReturnCurrentLines hands all of them back to the
        /// pool.
        /// </summary>
        private readonly List<GameObject> _lines = new();
        private const string Address = "Assets/Prefab/Effect/Line/TransportLine.prefab";
        /// <summary>
        /// Created on demand and destroyed by ClearPool. While it is missing, ReturnLine releases
        /// instances instead of pooling them.
        /// </summary>
        private static Transform _poolRoot;
        /// <summary>
        /// Idle lines ready for reuse, popped last-in first-out by RentLine.
        /// </summary>
        private static readonly Stack<GameObject> PooledLines = new();
        /// <summary>
        /// Lines currently rented by any instance; ClearPool releases these as well as the idle
        /// ones.
        /// </summary>
        private static readonly HashSet<GameObject> ActiveLines = new();
        /// <summary>
        /// Mirrors the contents of PooledLines so that ReturnLine can detect a second return of the
        /// same object without searching the stack.
        /// </summary>
        private static readonly HashSet<GameObject> PooledLineSet = new();
        /// <summary>
        /// The unfaded gradient of each line. ApplyAlpha always scales from this copy, so repeated
        /// fades do not compound.
        /// </summary>
        private static readonly Dictionary<GameObject, Gradient> BaseGradientByLine = new();
        /// <summary>
        /// Incremented by ClearPool. A RentLine whose Addressables load finishes after the
        /// increment releases the new instance and returns null.
        /// </summary>
        private static int _poolVersion;
        /// <summary>
        /// The single line object that RenderPolyline keeps reusing across calls until its fade
        /// finishes or DisposeLines runs.
        /// </summary>
        private GameObject _polylineObject;
        /// <summary>
        /// Incremented only by DisposeLines; the render calls compare against it after awaiting a
        /// rented line.
        /// </summary>
        private int _disposeVersion;
        /// <summary>
        /// Incremented by every RenderPolyline, RenderSegments and DisposeLines call. A pending
        /// load or fade holding an older number stops, which is how a new draw cancels the previous
        /// one's fade.
        /// </summary>
        private int _polylineVersion;
        /// <summary>
        /// Set by DisposeLines and cleared again at the start of each render call, so an instance
        /// can draw again after being disposed.
        /// </summary>
        private bool _isDisposed;

        private static Transform GetOrCreatePoolRoot()
        {
            // A destroyed root tests false through Unity's object check, so it gets recreated
            // here.
            if (_poolRoot)
            {
                return _poolRoot;
            }

            GameObject root = new("LineRenderSystemPool");
            _poolRoot = root.transform;
            return _poolRoot;
        }

        private static async UniTask<GameObject> RentLine(Transform parent)
        {
            // Captured before the await, so that a ClearPool during the load can be detected
            // afterwards.
            int rentVersion = _poolVersion;
            GetOrCreatePoolRoot();

            // Pooled entries may have been destroyed while idle. Those are dropped, and popping
            // continues until a live one is found or the stack is empty.
            while (PooledLines.Count > 0)
            {
                GameObject pooledLine = PooledLines.Pop();
                PooledLineSet.Remove(pooledLine);

                if (!pooledLine)
                {
                    continue;
                }

                pooledLine.transform.SetParent(parent, false);
                // Handed out inactive; callers set positions and gradient before activating it.
                pooledLine.SetActive(false);
                ActiveLines.Add(pooledLine);
                EnsureBaseGradient(pooledLine);
                return pooledLine;
            }

            GameObject lineObject = await AddressablesLoader.InstantiateAsync(Address, parent);
            // ClearPool ran while the instance was loading, so it belongs to no pool generation
            // and is released at once.
            if (rentVersion != _poolVersion)
            {
                AddressablesLoader.ReleaseInstance(lineObject);
                return null;
            }

            lineObject.SetActive(false);
            ActiveLines.Add(lineObject);
            EnsureBaseGradient(lineObject);
            return lineObject;
        }

        private static void ReturnLine(GameObject lineObject)
        {
            if (!lineObject)
            {
                return;
            }

            // A line that is already pooled is ignored, so the same object never appears twice in
            // PooledLines.
            if (PooledLineSet.Contains(lineObject))
            {
                return;
            }

            ActiveLines.Remove(lineObject);

            if (lineObject.TryGetComponent(out LineRenderer line))
            {
                // Clearing the points means a reused line never shows stale geometry before its
                // new positions are set.
                line.positionCount = 0;
                line.enabled = false;
            }

            lineObject.SetActive(false);

            // With no pool root, which happens after ClearPool or if the root was destroyed, the
            // instance is released back to Addressables instead of being pooled.
            if (!_poolRoot)
            {
                AddressablesLoader.ReleaseInstance(lineObject);
                return;
            }

            lineObject.transform.SetParent(_poolRoot, false);
            PooledLineSet.Add(lineObject);
            PooledLines.Push(lineObject);
        }

        private static void EnsureBaseGradient(GameObject lineObject)
        {
            if (!lineObject || BaseGradientByLine.ContainsKey(lineObject))
            {
                return;
            }

            if (!lineObject.TryGetComponent(out LineRenderer line))
            {
                return;
            }

            // Recorded on first sight, before ApplyAlpha has changed anything, so the stored
            // gradient keeps the prefab's original alpha.
            BaseGradientByLine[lineObject] = CloneGradient(line.colorGradient);
        }

        private static Gradient CloneGradient(Gradient source)
        {
            Gradient clone = new()
            {
                mode = source.mode,
            };
            clone.SetKeys(source.colorKeys, source.alphaKeys);
            return clone;
        }

        private static void ApplyAlpha(LineRenderer line, float alphaMultiplier)
        {
            if (!line)
            {
                return;
            }

            // Fallback for a line that never passed through EnsureBaseGradient. Its current
            // gradient becomes the base.
            if (!BaseGradientByLine.TryGetValue(line.gameObject, out Gradient baseGradient))
            {
                baseGradient = CloneGradient(line.colorGradient);
                BaseGradientByLine[line.gameObject] = baseGradient;
            }

            // A fade that overshoots below 0 is clamped to 0. For example, with base alpha keys of
            // 1 and 0.5 and a multiplier of 0.4, the line gets keys of 0.4 and 0.2.
            alphaMultiplier = Mathf.Clamp01(alphaMultiplier);
            GradientColorKey[] colorKeys = baseGradient.colorKeys;
            GradientAlphaKey[] alphaKeys = baseGradient.alphaKeys;

            for (int i = 0; i < alphaKeys.Length; i++)
            {
                alphaKeys[i].alpha *= alphaMultiplier;
            }

            Gradient gradient = new()
            {
                mode = baseGradient.mode,
            };
            gradient.SetKeys(colorKeys, alphaKeys);
            line.colorGradient = gradient;
        }

        //ライン生成
        public async UniTask Render(Transform parent, Vector3 from, Vector3 to, float yOffset = 0.02f)
        {
            if (!parent)
            {
                return;
            }

            // parent is rechecked after the await, because it may be destroyed while the line
            // loads.
            _isDisposed = false;
            int disposeVersion = _disposeVersion;
            GameObject lineObject = await RentLine(parent);

            if (!lineObject)
            {
                return;
            }

            // DisposeLines during the await bumps _disposeVersion. In that case the rented line
            // goes straight back to the pool instead of appearing after the dispose.
            if (_isDisposed || disposeVersion != _disposeVersion || !parent)
            {
                ReturnLine(lineObject);
                return;
            }

            LineRenderer line = lineObject.GetComponent<LineRenderer>();
            line.positionCount = 2;
            line.SetPosition(0, new Vector3(from.x, from.y + yOffset, from.z));
            line.SetPosition(1, new Vector3(to.x, to.y + yOffset, to.z));
            ApplyAlpha(line, 1f);
            line.enabled = true;
            lineObject.SetActive(true);

            // Render schedules no fade; this line stays until DisposeLines or the
            // ReturnCurrentLines step of RenderSegments.
            _lines.Add(lineObject);
        }

        public async UniTask RenderPolyline(
            IReadOnlyList<Vector3> points,
            float visibleSeconds,
            float fadeSeconds,
            float yOffset = 0.02f,
            Transform parent = null
        )
        {
            if (points == null || points.Count < 2)
            {
                return;
            }

            _isDisposed = false;
            int disposeVersion = _disposeVersion;
            // Bumping the counter here makes any earlier polyline fade stop at its next
            // IsCurrentPolyline check, so the reused object is not faded or returned underneath
            // this call.
            int polylineVersion = ++_polylineVersion;
            GameObject lineObject = _polylineObject;
            // Without a parent, the polyline is placed under the pool root.
            Transform parentTransform = parent ? parent : GetOrCreatePoolRoot();

            // A line is rented only when there is no polyline yet or it has been destroyed;
            // otherwise the existing object is reparented and redrawn.
            if (!lineObject)
            {
                lineObject = await RentLine(parentTransform);
                if (!lineObject)
                {
                    return;
                }

                if (_isDisposed
                    || disposeVersion != _disposeVersion
                    || polylineVersion != _polylineVersion)
                {
                    ReturnLine(lineObject);
                    return;
                }

                // If a polyline object was assigned during the await, that one is kept and the new
                // rental goes back, so the instance keeps a single polyline object.
                if (_polylineObject && _polylineObject != lineObject)
                {
                    ReturnLine(lineObject);
                    lineObject = _polylineObject;
                }
                else
                {
                    _polylineObject = lineObject;
                    _lines.Add(lineObject);
                }
            }
            else
            {
                lineObject.transform.SetParent(parentTransform, false);
            }

            ApplyPolyline(lineObject, points, yOffset);
            // Runs without being awaited: the returned task completes once the points are drawn,
            // not when the fade ends.
            FadeAndReturnPolyline(lineObject, polylineVersion, visibleSeconds, fadeSeconds).Forget();
        }

        public async UniTask RenderSegments(
            IReadOnlyList<LineSegment> segments,
            float visibleSeconds,
            float fadeSeconds,
            float yOffset = 0.02f,
            Transform parent = null
        )
        {
            if (segments == null || segments.Count <= 0)
            {
                return;
            }

            // The segments are copied, so a caller changing its list during the awaits below does
            // not change what gets drawn.
            List<LineSegment> segmentSnapshot = new(segments);

            _isDisposed = false;
            int disposeVersion = _disposeVersion;
            // This uses the same counter as RenderPolyline, so a segment draw cancels a pending
            // polyline fade, and a later polyline or segment draw cancels this one.
            int segmentVersion = ++_polylineVersion;
            Transform parentTransform = parent ? parent : GetOrCreatePoolRoot();

            // Everything this instance holds, including lines from Render and the polyline, is
            // returned before the new segments are drawn.
            ReturnCurrentLines();
            _polylineObject = null;

            for (int i = 0; i < segmentSnapshot.Count; i++)
            {
                // Lines are rented one at a time. If a newer call interrupts, lines already drawn
                // stay in _lines until the next ReturnCurrentLines.
                GameObject lineObject = await RentLine(parentTransform);
                if (!lineObject)
                {
                    return;
                }

                if (_isDisposed
                    || disposeVersion != _disposeVersion
                    || segmentVersion != _polylineVersion)
                {
                    ReturnLine(lineObject);
                    return;
                }

                ApplySegment(lineObject, segmentSnapshot[i], yOffset);
                _lines.Add(lineObject);
            }

            // Receives a copy of _lines, so later additions to or removals from _lines do not
            // change the set being faded.
            FadeAndReturnLines(
                new List<GameObject>(_lines),
                segmentVersion,
                visibleSeconds,
                fadeSeconds
            ).Forget();
        }

        private static void ApplyPolyline(
            GameObject lineObject,
            IReadOnlyList<Vector3> points,
            float yOffset
        )
        {
            if (!lineObject)
            {
                return;
            }

            LineRenderer line = lineObject.GetComponent<LineRenderer>();
            line.positionCount = points.Count;

            for (int i = 0; i < points.Count; i++)
            {
                Vector3 point = points[i];
                line.SetPosition(i, new Vector3(point.x, point.y + yOffset, point.z));
            }

            ApplyAlpha(line, 1f);
            line.enabled = true;
            lineObject.SetActive(true);
        }

        private static void ApplySegment(
            GameObject lineObject,
            LineSegment segment,
            float yOffset
        )
        {
            if (!lineObject)
            {
                return;
            }

            LineRenderer line = lineObject.GetComponent<LineRenderer>();
            line.positionCount = 2;
            line.SetPosition(
                0,
                new Vector3(segment.From.x, segment.From.y + yOffset, segment.From.z)
            );
            line.SetPosition(
                1,
                new Vector3(segment.To.x, segment.To.y + yOffset, segment.To.z)
            );
            ApplyAlpha(line, 1f);
            line.enabled = true;
            lineObject.SetActive(true);
        }

        private async UniTaskVoid FadeAndReturnPolyline(
            GameObject lineObject,
            int requestVersion,
            float visibleSeconds,
            float fadeSeconds
        )
        {
            if (!lineObject)
            {
                return;
            }

            if (visibleSeconds > 0f)
            {
                // DeltaTime delays follow Time.timeScale, so a paused game also pauses the visible
                // period.
                await UniTask.Delay(
                    System.TimeSpan.FromSeconds(visibleSeconds),
                    DelayType.DeltaTime,
                    PlayerLoopTiming.Update
                );
            }

            if (!IsCurrentPolyline(lineObject, requestVersion))
            {
                return;
            }

            LineRenderer line = lineObject.GetComponent<LineRenderer>();

            if (fadeSeconds > 0f)
            {
                float elapsed = 0f;

                // alpha = 1 - elapsed / fadeSeconds. For example, with fadeSeconds = 0.5 and 0.1 s
                // frames, alpha goes 0.8, 0.6 and so on down to 0, and a final overshoot is
                // clamped in ApplyAlpha.
                while (elapsed < fadeSeconds)
                {
                    if (!IsCurrentPolyline(lineObject, requestVersion))
                    {
                        return;
                    }

                    elapsed += Time.deltaTime;
                    float remainingRate = 1f - elapsed / fadeSeconds;
                    ApplyAlpha(line, remainingRate);
                    await UniTask.Yield(PlayerLoopTiming.Update);
                }
            }

            // The check is repeated after the last yield, because a newer call may have taken over
            // the object during that frame.
            if (!IsCurrentPolyline(lineObject, requestVersion))
            {
                return;
            }

            // The line is only released while still current; if a newer call owns the object,
            // returning it here would pull it out from under that draw.
            _lines.Remove(lineObject);
            _polylineObject = null;
            ReturnLine(lineObject);
        }

        private bool IsCurrentPolyline(GameObject lineObject, int requestVersion)
        {
            // All four conditions must hold; the last one is Unity's check that the object has not
            // been destroyed.
            return !_isDisposed
                   && requestVersion == _polylineVersion
                   && _polylineObject == lineObject
                   && lineObject;
        }

        private bool IsCurrentLineSet(int requestVersion)
        {
            // Unlike IsCurrentPolyline, there is no per-object check; destroyed lines in the set
            // are skipped where they are used.
            return !_isDisposed && requestVersion == _polylineVersion;
        }

        private async UniTaskVoid FadeAndReturnLines(
            IReadOnlyList<GameObject> lineObjects,
            int requestVersion,
            float visibleSeconds,
            float fadeSeconds
        )
        {
            if (lineObjects == null || lineObjects.Count <= 0)
            {
                return;
            }

            if (visibleSeconds > 0f)
            {
                await UniTask.Delay(
                    System.TimeSpan.FromSeconds(visibleSeconds),
                    DelayType.DeltaTime,
                    PlayerLoopTiming.Update
                );
            }

            if (!IsCurrentLineSet(requestVersion))
            {
                return;
            }

            if (fadeSeconds > 0f)
            {
                float elapsed = 0f;

                while (elapsed < fadeSeconds)
                {
                    if (!IsCurrentLineSet(requestVersion))
                    {
                        return;
                    }

                    elapsed += Time.deltaTime;
                    float alpha = 1f - elapsed / fadeSeconds;
                    for (int i = 0; i < lineObjects.Count; i++)
                    {
                        GameObject lineObject = lineObjects[i];
                        if (!lineObject)
                        {
                            continue;
                        }

                        ApplyAlpha(lineObject.GetComponent<LineRenderer>(), alpha);
                    }

                    await UniTask.Yield(PlayerLoopTiming.Update);
                }
            }

            if (!IsCurrentLineSet(requestVersion))
            {
                return;
            }

            // Destroyed entries pass through harmlessly, because ReturnLine ignores them.
            for (int i = 0; i < lineObjects.Count; i++)
            {
                GameObject lineObject = lineObjects[i];
                _lines.Remove(lineObject);
                ReturnLine(lineObject);
            }
        }

        private void ReturnCurrentLines()
        {
            foreach (GameObject lineObject in _lines)
            {
                ReturnLine(lineObject);
            }

            _lines.Clear();
        }

        public void DisposeLines()
        {
            // Bumping both counters makes every pending rent, draw and fade of this instance give
            // up at its next check.
            _isDisposed = true;
            _disposeVersion++;
            _polylineVersion++;
            _polylineObject = null;
            ReturnCurrentLines();
        }

        /// <summary>
        /// All count lines are rented before any is returned, so each iteration loads or reuses a
        /// distinct instance instead of popping the same one again; the returns at the end then
        /// fill the pool.
        /// </summary>
        public static async UniTask PrewarmAsync(int count, Transform parent = null)
        {
            if (count <= 0)
            {
                return;
            }

            List<GameObject> rentedLines = new();
            for (int i = 0; i < count; i++)
            {
                GameObject lineObject = await RentLine(parent);
                if (!lineObject)
                {
                    return;
                }

                rentedLines.Add(lineObject);
            }

            foreach (GameObject lineObject in rentedLines)
            {
                ReturnLine(lineObject);
            }
        }

        public static void ClearPool()
        {
            // Bumping the version makes any RentLine still loading release its result instead of
            // handing it out.
            _poolVersion++;

            // Lines still held by instances are released too, including those in their _lines
            // lists.
            foreach (GameObject lineObject in ActiveLines)
            {
                if (lineObject)
                {
                    AddressablesLoader.ReleaseInstance(lineObject);
                }
            }

            while (PooledLines.Count > 0)
            {
                GameObject lineObject = PooledLines.Pop();
                if (lineObject)
                {
                    AddressablesLoader.ReleaseInstance(lineObject);
                }
            }

            ActiveLines.Clear();
            PooledLineSet.Clear();
            // The stored gradients are dropped along with the objects they were keyed by.
            BaseGradientByLine.Clear();

            if (_poolRoot)
            {
                Transform poolRoot = _poolRoot;
                // The field is cleared before Destroy, so a ReturnLine that runs afterwards
                // releases its line instead of parenting it under a dying root.
                _poolRoot = null;
                Object.Destroy(poolRoot.gameObject);
            }
        }
    }
}
