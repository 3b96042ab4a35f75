/*
 * Fixes the file type tag and payload version 5 for run analytics payloads, along with the source
 * run schema version 4.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Utility.ZALRALIAApp;

namespace Telemetry
{
    internal static class RunAnalyticsPayloadV5Schema
    {
        internal const string FileType = "LazyWitchFactory.RunAnalytics";
        internal const int Version = 5;
        internal const int SourceRunSchemaVersion = 4;
    }
}
