/*
 * Adds quarter-turn rotation of selected annotations, background ROI mean calculation and pixel
 * probing to the image view. Rotation converts each selected line's points to viewport
 * coordinates, turns them about their bounding-box centre and converts them back. ROI and probe
 * work runs off the UI thread; a result is kept only if the displayed image is still the one the
 * work started for, and probe results are also dropped once a newer mouse position has replaced
 * them.
 */
#nullable enable
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PrineNia.Imaging;

namespace PrineNia.Controls;

public sealed partial class ImageView : UserControl
{
    private enum AnnotationFrameKind { Selection, Line, Polyline }
    private enum SelectionGesture { None, Marquee, Move, Start, End, Vertex, Label }

    private void RotateSelectedAnnotations(
        bool clockwise)
    {
        UpdateSelectedAnnotations(line =>
        {
            var viewport = line.Points
                .Select(p => ImageToViewport(p))
                .ToArray();
            var center = new Point(
                (viewport.Min(p => p.X) + viewport.Max(p => p.X)) / 2,
                (viewport.Min(p => p.Y) + viewport.Max(p => p.Y)) / 2);
            var rotated = viewport
                .Select(point =>
                {
                    // Rotation happens in viewport space, so it turns the line as it appears on
                    // screen; with y pointing down, a clockwise offset of (10, 0) becomes (0, 10),
                    // straight below the centre.
                    var offset = point - center;

                    return ViewportToImage(
                        center + (clockwise
                            ? new Vector(-offset.Y, offset.X)
                            : new Vector(offset.Y, -offset.X)),
                        false,
                        false);
                })
                .ToArray();

            // If any rotated point has no image position, the line is left as it was rather than
            // partly rotated.
            if (!rotated.All(point => point.HasValue))
            {
                return line;
            }

            return line.WithPoints(rotated
                .Select(point => point!.Value)
                .ToArray());
        });
    }

    // ---- Roi Stuff ----

    private async void CalculateRoiAsync(DicomDisplayImage source, LineAnnotation annotation)
    {
        calculatingRoi = true;

        string result;
        try
        {
            await RoiWorkers.WaitAsync();

            try
            {
                var r = await Task.Run(() => source.CalculateRoi(annotation));
                // A null result shows "N/A"; a mean of 12.5 is shown as "12.500" whatever the
                // current culture is.
                result = r?.Mean.ToString("0.000", CultureInfo.InvariantCulture) ?? "N/A";
            }
            finally
            {
                // Releasing in finally returns the slot even when CalculateRoi throws.
                RoiWorkers.Release();
            }
        }
        catch (Exception)
        {
            result = "N/A";
        }

        // The image may have changed during the await; a stale mean is discarded.
        if (display == source)
        {
            roiLabels[annotation.Id] = (annotation, result);
        }

        calculatingRoi = false;
        DrawAnnotations();
    }

    private async Task ProbeMouse(Point mouse)
    {
        if (display is not DicomDisplayImage source
            || ViewportToImage(mouse, probeDragging, false) is not { } point)
        {
            return;
        }

        // Truncate, then clamp to the image, so -0.4 becomes 0 and any x past the right edge
        // becomes PixelWidth - 1.
        var x = Math.Clamp((int)point.X, 0, source.PixelWidth - 1);
        var y = Math.Clamp((int)point.Y, 0, source.PixelHeight - 1);

        // Moving within the same pixel needs no new sample.
        if (probePoint == new Point(x, y))
        {
            return;
        }

        // Each new pixel gets a revision number, which the later checks compare against to spot a
        // newer probe.
        var revision = ++probeRevision;
        probePoint = new Point(x, y);

        int? sample;

        try
        {
            var probe = source.ProbePixels;

            // ReSharper disable once UseNullPropagation
            if (probe is not null && !probe.IsValueCreated)
            {
                // The lazy pixel data is not built yet, so a placeholder is shown and one
                // preparation task per source is started; later probes await that same task.
                probeText = $"x:{x}, y:{y}, p:…";
                DrawProbe();

                if (!ReferenceEquals(probePreparingSource, source))
                {
                    probePreparingSource = source;
                    probePreparation = Task.Run(() => _ = probe.Value);
                }

                await probePreparation;

                if (revision != probeRevision || !ReferenceEquals(display, source))
                {
                    return;
                }
            }

            sample = source.ProbeValue(x, y);
        }
        catch (Exception)
        {
            // Any failure is shown as "N/A".
            sample = default;
        }

        if (revision != probeRevision || !ReferenceEquals(display, source))
        {
            return;
        }

        probeText = $"x:{x}, y:{y}, p:{
            sample?.ToString(CultureInfo.InvariantCulture) ?? "N/A"}";
        DrawProbe();
    }
}
