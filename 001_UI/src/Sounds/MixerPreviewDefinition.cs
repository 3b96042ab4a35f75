using System;
using UnityEngine;
using UnityEngine.Audio;

namespace Sounds
{
    /// <summary>
    /// 音量スライダーごとの確認用シングルショット設定。
    /// PreviewClip は専用ファイルを想定。未登録の場合は試聴を行わない。
    /// VolumeParamName: ミキサーの音量パラメータ名（例: Player）。
    /// OutputGroup: 出力先のAudioMixerGroup（例: Main の Player）。ミュートは効かず音量のみ反映。
    /// </summary>
    [Serializable]
    public class MixerPreviewDefinition
    {
        /// <summary>
        /// Also the key used by MixerVolumeController, which passes names like "PlayerVolume".
        /// </summary>
        public string VolumeParamName;
        public AudioMixerGroup OutputGroup;
        public AudioClip PreviewClip;
    }
}
