/*
 * Holds two threading switches as a ScriptableObject and exposes them through a lazily created
 * shared instance. The instance is first loaded from a Resources asset named by ResourcePath. If
 * none exists, an in-memory instance with both switches off is used, and the static properties
 * read and write whichever instance was found.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Spine.Unity
{
    public class RuntimeSettings : ScriptableObject
    {
        public bool useThreadedMeshGeneration = false;

        public bool useThreadedAnimation = false;

        public const string ResourcePath = "SpineRuntimeSettings";

        public static bool UseThreadedMeshGeneration { get { return Instance.useThreadedMeshGeneration; } set { Instance.useThreadedMeshGeneration = value; } }
        public static bool UseThreadedAnimation { get { return Instance.useThreadedAnimation; } set { Instance.useThreadedAnimation = value; } }

        static RuntimeSettings singletonInstance;

        public static RuntimeSettings Instance
        {
            get
            {
                // Unity's null check also treats a destroyed object as null, so a destroyed
                // instance is loaded again.
                if (singletonInstance == null)
                {
                    singletonInstance = Resources.Load<RuntimeSettings>(ResourcePath);
                }
                if (singletonInstance == null)
                {
                    singletonInstance = CreateInstance<RuntimeSettings>();
                }
                return singletonInstance;
            }
        }
    }

}
