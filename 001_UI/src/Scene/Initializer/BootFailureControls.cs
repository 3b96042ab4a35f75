/*
 * Turns one frame of keyboard, gamepad and mouse input into copy, quit and scroll requests for the
 * startup failure screen. The screen is laid out as title, report, copy, status and quit rows
 * computed from its size. Read hit-tests the mouse against a Layout, so it needs one built for the
 * current screen size.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Scene.Initializer {
    internal static class BootFailureControls {
        internal static (bool CopyRequested, bool QuitRequested, float WheelDelta) Read(Layout layout, float screenHeight, Mouse mouse, Keyboard keyboard, Gamepad gamepad) {
            var copy = keyboard != null && keyboard.cKey.wasPressedThisFrame;
            var quit = keyboard != null && keyboard.escapeKey.wasPressedThisFrame;
            var pageDelta = 0f;
            if (keyboard != null) {
                if (keyboard.pageDownKey.wasPressedThisFrame) pageDelta += layout.report.height;
                if (keyboard.pageUpKey.wasPressedThisFrame) pageDelta -= layout.report.height;
            }
            if (gamepad != null) {
                copy |= gamepad.buttonSouth.wasPressedThisFrame;
                quit |= gamepad.buttonEast.wasPressedThisFrame;
                if (gamepad.dpad.down.wasPressedThisFrame) pageDelta += layout.report.height;
                if (gamepad.dpad.up.wasPressedThisFrame) pageDelta -= layout.report.height;
            }
            if (mouse != null) {
                var pointer = mouse.position.ReadValue();
                // Mouse y counts up from the bottom while the layout rectangles count down from
                // the top, so y is flipped; on a 1080-high screen a pointer at y=1000 maps to 80.
                pointer.y = screenHeight - pointer.y;
                if (mouse.leftButton.wasPressedThisFrame) {
                    copy |= layout.copy.Contains(pointer);
                    quit |= layout.quit.Contains(pointer);
                }
                // Wheel up gives a positive y, which is subtracted so the delta grows downward
                // like Page Down; the wheel only counts while the pointer is over the report.
                if (layout.report.Contains(pointer)) pageDelta -= mouse.scroll.ReadValue().y;
            }
            return (copy, quit, pageDelta);
        }

        internal readonly struct Layout {
            internal readonly Rect title;
            internal readonly Rect report;
            internal readonly Rect copy;
            internal readonly Rect status;
            internal readonly Rect quit;
            internal Layout(Vector2 screen) {
                // For 1920x1080 the margin is min(40, 96, 54) = 40, the width is 1840 and the row
                // height is clamp(67.5, 22, 42) = 42.
                var m = Mathf.Min(40f, screen.x / 20f, screen.y / 20f);
                var w = Mathf.Max(1f, screen.x - m * 2f);
                var h = Mathf.Clamp(screen.y / 16f, 22f, 42f);
                title = new Rect(m, m, w, h);
                // Quit, status and copy stack upward from the bottom margin, and the report fills
                // the space between title and copy with 8-pixel gaps, never below 1 pixel.
                quit = new Rect(m, screen.y - m - h, w, h);
                status = new Rect(m, quit.y - h, w, h);
                copy = new Rect(m, status.y - h, w, h);
                report = new Rect(m, title.yMax + 8f, w, Mathf.Max(1f, copy.y - title.yMax - 16f));
            }
        }
    }
}
