/*
 * Reveals a TextMeshPro text one character at a time by raising maxVisibleCharacters. The count
 * comes from unscaled elapsed time, not from counted frames. waitFrame is measured in frames at a
 * 60 fps reference, so the speed is the same at any frame rate and unaffected by timeScale.
 * Whether the loop finishes, is cancelled or throws, the finally block leaves the whole text
 * visible.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;

namespace Animator
{
/// <summary>
/// タイプライター演出の共通ユーティリティ。
/// メッセージペイン等で使用する。
/// </summary>
public static class TypeWriteAnimatorUtility
{
    private const float ReferenceFrameRate = 60f;

    /// <summary>
    /// 全文を一文字ずつメインテキストへ描画する。
    /// waitFrame は既存画面の ReferenceFrameRate 基準。負値・極小値は停止待機にしない。
    /// </summary>
    public static async UniTask ShowLoop(
        TextMeshProUGUI text,
        int waitFrame,
        CancellationToken ct)
    {
        // Checked before the null test, so a cancelled token throws even when the text is missing.
        ct.ThrowIfCancellationRequested();

        if (!text)
        {
            return;
        }

        // Forces TMP to rebuild so characterCount matches the current text before it is read.
        text.ForceMeshUpdate();
        int length = text.textInfo.characterCount;
        // e.g. waitFrame 3 gives 3 / 60 = 0.05 s per character. Zero or a negative value gives 0,
        // and the text then appears at once below.
        float secondsPerCharacter = Mathf.Max(waitFrame, 0) / ReferenceFrameRate;

        if (length <= 0 || secondsPerCharacter <= 0f)
        {
            text.maxVisibleCharacters = length;
            return;
        }

        try
        {
            // 全文はTMPの状態構築にだけ残し、対象フレームでは一文字も見せない。
            text.maxVisibleCharacters = 0;
            float startTime = Time.unscaledTime;

            while (text.maxVisibleCharacters < length)
            {
                ct.ThrowIfCancellationRequested();

                float elapsed = Time.unscaledTime - startTime;
                // 参照60fpsの基準時間はFPSにかかわらず保つ。
                int visibleCharacters = Mathf.FloorToInt(elapsed / secondsPerCharacter);
                text.maxVisibleCharacters = Mathf.Clamp(visibleCharacters, 0, length);

                if (text.maxVisibleCharacters >= length)
                {
                    break;
                }

                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
        }
        finally
        {
            // The text may have been destroyed while awaiting, so it is checked again before
            // writing.
            if (text)
            {
                text.maxVisibleCharacters = length; // ループ終了後は全文を表示
            }
        }
    }
}
}
