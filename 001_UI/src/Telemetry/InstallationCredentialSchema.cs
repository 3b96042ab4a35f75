/*
 * File format markers for the per-installation credential file.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;

namespace Telemetry
{
    /// <summary>インストール単位の認証情報ファイルの形式</summary>
    internal static class InstallationCredentialSchema
    {
        internal const string FileType = "LazyWitchFactory.InstallationCredential";
        internal const int Version = 1;
        /// <summary>
        /// 16 * 1024 = 16,384 bytes, the largest credential file size this format allows.
        /// </summary>
        internal const int MaximumFileSize = 16 * 1024;
    }
}
