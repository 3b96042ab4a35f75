/*
 * Keeps one live registry instance and one OffsetAnimatorParent child object per distinct key,
 * counting how many animators share each. Animators that enable before the instance's Awake are
 * held in a static set and registered when Awake flushes it. The instance and the set are static,
 * so they outlive any single registry object until reset.
 */
using System.Collections.Generic;
using Map.Directions;
using UnityEngine;

namespace Animator
{
    public class OffsetAnimatorRegistry : MonoBehaviour
    {
        private readonly Dictionary<OffsetAnimatorKey, OffsetAnimatorParent> _parents = new();
        /// <summary>
        /// A set, so an animator queued twice is registered once.
        /// </summary>
        private static readonly HashSet<OffsetAnimatorBase> PendingRegistrations = new();
        public static OffsetAnimatorRegistry Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Instance = null;
            PendingRegistrations.Clear();
        }

        private void Awake()
        {
            if (!Instance)
            {
                Instance = this;
                FlushPendingRegistrations();
                return;
            }

            // A second registry destroys its whole GameObject, including anything else attached to
            // it.
            Destroy(gameObject);
            Debug.LogWarning("More than one OffsetAnimatorRegistry script attached");
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// <see cref="OffsetAnimatorRegistry"/>スクリプトが起動前に参照されたときにキューに積むメソッド
        /// </summary>
        internal static void RegisterOrQueue(OffsetAnimatorBase animator)
        {
            if (!animator)
            {
                return;
            }

            if (Instance)
            {
                animator.RegisterTo(Instance);
                return;
            }

            PendingRegistrations.Add(animator);
        }

        /// <summary>
        /// キューに積まれたオブジェクトを登録待ちから外すメソッド
        /// </summary>
        internal static void CancelPendingRegistration(OffsetAnimatorBase animator)
        {
            if (animator)
            {
                PendingRegistrations.Remove(animator);
            }
        }

        private void FlushPendingRegistrations()
        {
            foreach (var item in PendingRegistrations)
            {
                // Destroyed entries are skipped here, and disabled ones are skipped inside
                // RegisterTo. Once the set is cleared, those disabled ones register on their next
                // OnEnable.
                if (!item)
                {
                    continue;
                }

                item.RegisterTo(this);
            }

            PendingRegistrations.Clear();
        }

        /// <summary>
        /// OffsetAnimator/Conveyorの登録メソッド、同キーで登録されている親オブジェクトがなければ作成、あればその子供群になる
        /// </summary>
        public void Register(Material material, Direction4 direction, float slideOffset,
            System.Func<float> getSpeed)
        {
            var key = new OffsetAnimatorKey(material, direction, slideOffset);
            if (!_parents.TryGetValue(key, out var parent))
            {
                // The name carries the key for the hierarchy view, such as
                // OffsetParent_<material>_West_0.25. Parenting under the registry means the child
                // is destroyed along with it.
                var go = new GameObject($"OffsetParent_{material.name}_{direction}_{slideOffset:F2}");
                go.transform.SetParent(transform);
                parent = go.AddComponent<OffsetAnimatorParent>();
                // getSpeed is used only when the parent is created; later registrations with the
                // same key only raise its count.
                parent.Initialize(material, direction, slideOffset, getSpeed);
                _parents[key] = parent;
            }

            parent.AddChild();
        }

        /// <summary>
        /// OffsetAnimator/Conveyorの登録解除メソッド
        /// </summary>
        public void Unregister(Material material, Direction4 direction, float slideOffset)
        {
            var key = new OffsetAnimatorKey(material, direction, slideOffset);
            // An unknown key is ignored, and a parent whose count drops to zero stays in the map
            // for reuse.
            if (_parents.TryGetValue(key, out var parent))
            {
                parent.RemoveChild();
            }
        }
    }
}
