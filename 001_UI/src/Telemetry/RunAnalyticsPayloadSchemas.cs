/*
 * Analytics payload format constants for versions 2 to 4, all sharing one file type string. Each
 * payload version is built from a run schema one below it; for example, V3 pairs with source run
 * schema 2. Read status codes for a payload are defined here too.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;

namespace Telemetry
{
    /// <summary>分析送信データ読み込みの結果</summary>
    internal enum RunAnalyticsPayloadV2ReadStatus
    {
        ValidSupported,
        UnsupportedFuture,
        InvalidJson,
        SemanticInvalid
    }

    /// <summary>分析送信データ バージョン2の形式</summary>
    internal static class RunAnalyticsPayloadV2Schema
    {
        internal const string FileType = "LazyWitchFactory.RunAnalytics";
        internal const int Version = 2;
        internal const int SourceRunSchemaVersion = 1;
    }

    /// <summary>分析送信データ バージョン3の形式</summary>
    internal static class RunAnalyticsPayloadV3Schema
    {
        internal const string FileType = "LazyWitchFactory.RunAnalytics";
        internal const int Version = 3;
        internal const int SourceRunSchemaVersion = 2;
    }

    /// <summary>分析送信データ バージョン4の形式</summary>
    internal static class RunAnalyticsPayloadV4Schema
    {
        internal const string FileType = "LazyWitchFactory.RunAnalytics";
        internal const int Version = 4;
        internal const int SourceRunSchemaVersion = 3;
    }
}
