// Stand-in for Unity Addressables (ResourceManagement): resource locations and the exceptions operations carry.
using System;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    /// <summary>
    /// This stub's interface has only these two members. Addressables' IResourceLocation also has
    /// ResourceType, ProviderId, Dependencies and Data.
    /// </summary>
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
    }

    internal sealed class ResourceLocation : IResourceLocation
    {
        public string InternalId { get; }
        public string PrimaryKey { get; }
        public Type ResourceType { get; }

        internal ResourceLocation(string key, string internalId, Type type) { PrimaryKey = key; InternalId = internalId; ResourceType = type; }
        public override string ToString() => InternalId;
    }
}

namespace UnityEngine.ResourceManagement.Exceptions
{
    using UnityEngine.ResourceManagement.ResourceLocations;

    public class OperationException : Exception
    {
        public OperationException(string message, Exception innerException = null) : base(message, innerException) { }
    }

    public class ProviderException : OperationException
    {
        public IResourceLocation Location { get; }

        public ProviderException(string message, IResourceLocation location = null, Exception innerException = null) : base(message, innerException) { Location = location; }
    }
}
