/*
 * Identity-file save helpers. Two named stages, after the temp write and after the atomic commit,
 * each come before verification, and at them a test hook can inject a fault given the file path.
 * The file type string and version are also defined here.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Telemetry
{
    /// <summary>インストール識別ファイル保存の故障注入用段階</summary>
    internal enum InstallationIdentityFaultPoint
    {
        AfterTempWriteBeforeVerification,
        AfterAtomicCommitBeforeVerification
    }

    /// <summary>決定的テスト用の故障注入フック</summary>
    internal interface IInstallationIdentityFaultInjector
    {
        void Inject(InstallationIdentityFaultPoint faultPoint, string path);
    }

    /// <summary>インストール識別ファイルの形式</summary>
    internal static class InstallationIdentitySchema
    {
        internal const string FileType = "LazyWitchFactory.InstallationIdentity";
        internal const int Version = 1;
    }
}
