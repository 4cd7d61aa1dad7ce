/*
 * Lets a mouse drag on an image adjust the window center and width of the DicomDisplayImage held
 * in its Tag. The right button always qualifies; the left button qualifies only while leftEnabled
 * returns true and the right button is up. Begin captures the mouse and snapshots the starting
 * point and values. MouseMove applies each new offset, and End reports a changed window or a plain
 * right click. All handlers share the closure locals, and losing capture clears the drag.
 */
using Peldevio.Imaging;
using PrineNia.ApplicationServices;
using PrineNia.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace PrineNia.Controls;
internal static class WindowLevelDrag
{
    public static void Attach(Image target, Action<DicomDisplayImage>? completed = null, Action? clicked = null, Func<bool>? leftEnabled = null, Action<DicomDisplayImage>? started = null)
    {
        // A non-null value marks a drag in progress, and it is cleared only by LostMouseCapture.
        DicomDisplayImage? active = null;
        Point origin = default;
        double center = 0, width = 1;
        var dragged = false;
        var leftDrag = false;
        target.MouseRightButtonDown += (_, e) => Begin(e, false);
        target.MouseLeftButtonDown += (_, e) => Begin(e, true);
        target.MouseMove += async (_, e) =>
        {
            if (active == null) return;
            if ((leftDrag ? e.LeftButton : e.RightButton) != MouseButtonState.Pressed ||
                (leftDrag && leftEnabled?.Invoke() != true)) { target.ReleaseMouseCapture(); return; }
            // The drag must always end when the captured image is replaced or disappears.
            if (!ReferenceEquals(target.Tag, active)) { target.ReleaseMouseCapture(); return; }
            var p = e.GetPosition(target) - origin;
            // The flag stays set, so once the threshold is passed, moving back near the origin
            // keeps updating.
            dragged |= Math.Abs(p.X) >= SystemParameters.MinimumHorizontalDragDistance ||
                       Math.Abs(p.Y) >= SystemParameters.MinimumVerticalDragDistance;
            if (!dragged) return;
            e.Handled = true;
            try
            {
                // This passes the snapshot values and the total offset from origin, not a delta
                // since the last move.
                var next = WindowLevelValue.FromDrag(center, width, p.X, p.Y);
                await active.SetWindowAsync(next.Center, next.Width);
            }
            catch (Exception)
            {
                target.ToolTip = Localization.Text("Message.WindowRenderFailed");
            }
        };
        target.MouseRightButtonUp += (_, e) => End(e, false);
        target.MouseLeftButtonUp += (_, e) => End(e, true);
        // Every ReleaseMouseCapture call in this code ends up here, which is how early returns
        // stop the drag.
        target.LostMouseCapture += (_, _) => { active = null; target.Cursor = null; };
        target.Unloaded += (_, _) => { if (target.IsMouseCaptured) target.ReleaseMouseCapture(); };
        void Begin(MouseButtonEventArgs e, bool left)
        {
            // A second button pressed during a drag is ignored.
            if (active != null) return;
            if (target.Tag is not DicomDisplayImage image) return;
            // Defer the left button until it has identified this as a viewer
            // command, so an ordinary click still clears/toggles selection.
            if (left && (leftEnabled?.Invoke() != true || Mouse.RightButton == MouseButtonState.Pressed)) return;
            if (!target.CaptureMouse()) return;
            active = image;
            leftDrag = left;
            dragged = false;
            origin = e.GetPosition(target);
            center = image.Center;
            width = image.Width;
            target.Cursor = Cursors.SizeAll;
            started?.Invoke(image);
            e.Handled = true;
        }
        void End(MouseButtonEventArgs e, bool left)
        {
            // Only the button that started the drag can end it; a left release during a right drag
            // is ignored.
            if (active == null || leftDrag != left) return;
            // This reads active before the release clears it, and a click is counted only for an
            // undragged right button.
            var image = active; var click = !left && !dragged;
            target.ReleaseMouseCapture();
            e.Handled = true;
            // This compares against the snapshot, so a drag that returns to the starting values
            // reports nothing.
            if (target.Tag is DicomDisplayImage current && ReferenceEquals(current, image) &&
                (image.Center != center || image.Width != width)) completed?.Invoke(image);
            if (click && target.Tag is DicomDisplayImage tagged && ReferenceEquals(tagged, image)) clicked?.Invoke();
        }
    }
}
