/*
 * Types for capturing key-config input: a flag mask of modifier keys, a host that may open a
 * capture session for an owner object, and the calls that drive that session.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem.Controls;

namespace Input
{
    /// <summary>
    /// 修飾キーのマスク。
    /// </summary>
    [Flags]
    public enum KeyboardModifierMask
    {
        None = 0,
        /// <summary>
        /// The values are powers of two so they combine; for example, Shift with Ctrl gives 3.
        /// </summary>
        Shift = 1 << 0,
        Ctrl = 1 << 1,
        Alt = 1 << 2,
    }

    /// <summary>
    /// キーコンフィグ入力キャプチャのホスト。
    /// </summary>
    public interface IKeyConfigInputCaptureHost
    {
        /// <summary>
        /// Returns a bool and gives the session as an out value, so callers test the result before
        /// using the session.
        /// </summary>
        bool TryBegin(UnityEngine.Object owner, out IKeyConfigInputCaptureSession session);
    }

    /// <summary>
    /// キーコンフィグ入力キャプチャのセッション。
    /// </summary>
    public interface IKeyConfigInputCaptureSession
    {
        bool IsActive { get; }
        bool TryEnterCapturing();
        bool TryBeginCommit(IEnumerable<ButtonControl> capturedControls = null);
        void BeginDrain(IEnumerable<ButtonControl> capturedControls = null);
        void CancelAndDrain();
        void AbortForTerminalTransition();
    }
}
