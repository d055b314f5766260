/*
 * Shows an image file as a non-interactive background and can play GIF animations. Changes to path
 * or mode, and each Loaded event, call Reload, which clears the current state, decodes the file
 * into the parallel _frames and _delays arrays, shows the first frame, then applies the visual
 * settings and the timer rule. GIF frames are composited ahead of time into full-canvas bitmaps,
 * so every frame shown is complete on its own. The DispatcherTimer steps _frameIndex through the
 * frames and resets its interval to each frame's delay. Opacity, blur and fit changes only restyle
 * the Image and never re-decode the file.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Beacon.App.Views.New;

/// <summary>
/// Animated-background host built on plain WPF.
///   * Static images render through BitmapImage.
///   * Animated GIFs decode through GifBitmapDecoder.Frames and step through
///     frames using a DispatcherTimer driven by each frame's GCE delay metadata.
///     The timer only runs while the host is visible.
///   * Any other animated format renders its first frame as a static image.
///
/// The control is pointer-transparent so it never intercepts clicks meant for
/// the content underneath.
/// </summary>
public sealed class AnimatedBackgroundHost : Grid, IDisposable
{
    /// <summary>
    /// Path and mode both route to Reload, so changing either re-reads the file from disk and
    /// restarts at the first frame.
    /// </summary>
    public static readonly DependencyProperty MediaPathProperty = DependencyProperty.Register(
        nameof(MediaPath), typeof(string), typeof(AnimatedBackgroundHost),
        new PropertyMetadata(null, OnMediaChanged));

    public static readonly DependencyProperty MediaModeProperty = DependencyProperty.Register(
        nameof(MediaMode), typeof(BackgroundMode), typeof(AnimatedBackgroundHost),
        new PropertyMetadata(BackgroundMode.Default, OnMediaChanged));

    /// <summary>
    /// Opacity, blur and fit go through ApplyVisuals only, which restyles the existing Image
    /// without touching the decoded frames.
    /// </summary>
    public static readonly DependencyProperty MediaOpacityProperty = DependencyProperty.Register(
        nameof(MediaOpacity), typeof(double), typeof(AnimatedBackgroundHost),
        new PropertyMetadata(1D, OnVisualChanged));

    public static readonly DependencyProperty MediaBlurProperty = DependencyProperty.Register(
        nameof(MediaBlur), typeof(double), typeof(AnimatedBackgroundHost),
        new PropertyMetadata(0D, OnVisualChanged));

    public static readonly DependencyProperty MediaFitProperty = DependencyProperty.Register(
        nameof(MediaFit), typeof(BackgroundFit), typeof(AnimatedBackgroundHost),
        new PropertyMetadata(BackgroundFit.Fill, OnVisualChanged));

    public string MediaPath
    {
        get => (string)GetValue(MediaPathProperty);
        set => SetValue(MediaPathProperty, value);
    }

    public BackgroundMode MediaMode
    {
        get => (BackgroundMode)GetValue(MediaModeProperty);
        set => SetValue(MediaModeProperty, value);
    }

    public double MediaOpacity
    {
        get => (double)GetValue(MediaOpacityProperty);
        set => SetValue(MediaOpacityProperty, value);
    }

    public double MediaBlur
    {
        get => (double)GetValue(MediaBlurProperty);
        set => SetValue(MediaBlurProperty, value);
    }

    public BackgroundFit MediaFit
    {
        get => (BackgroundFit)GetValue(MediaFitProperty);
        set => SetValue(MediaFitProperty, value);
    }

    /// <summary>
    /// The only child of the grid; it displays whichever entry of _frames is current.
    /// </summary>
    private readonly Image _image;
    private readonly DispatcherTimer _timer = new();
    /// <summary>
    /// Kept parallel with _delays, so index i of one matches index i of the other; both are empty
    /// whenever nothing is loaded.
    /// </summary>
    private BitmapSource[] _frames = Array.Empty<BitmapSource>();
    private int[] _delays = Array.Empty<int>();
    /// <summary>
    /// Index into both arrays; Reload sets it back to 0 and AdvanceFrame wraps it.
    /// </summary>
    private int _frameIndex;
    /// <summary>
    /// Set once by Dispose; after that Reload does nothing and UpdateTimer only stops the timer.
    /// </summary>
    private bool _disposed;

    public AnimatedBackgroundHost()
    {
        _image = new Image { IsHitTestVisible = false };

        IsHitTestVisible = false;
        Children.Add(_image);

        _timer.Tick += (_, _) => AdvanceFrame();

        IsVisibleChanged += (_, _) => UpdateTimer();
        // Each load decodes the file again, while Unloaded only stops the timer and leaves the
        // frames in place.
        Loaded += (_, _) =>
        {
            Reload();
            UpdateTimer();
        };
        Unloaded += (_, _) => StopTimer();
    }

    private static void OnMediaChanged(DependencyObject d, DependencyPropertyChangedEventArgs a)
        => ((AnimatedBackgroundHost)d).Reload();

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs a)
        => ((AnimatedBackgroundHost)d).ApplyVisuals();

    private void Reload()
    {
        // Once the host is disposed, property changes and Loaded events no longer load anything.
        if (_disposed) return;

        // State is cleared before any checks, so every early return below leaves the host blank
        // with the timer stopped.
        StopTimer();
        _frames = Array.Empty<BitmapSource>();
        _delays = Array.Empty<int>();
        _frameIndex = 0;
        _image.Source = null;

        if (MediaMode == BackgroundMode.Default
            || string.IsNullOrWhiteSpace(MediaPath)
            || !File.Exists(MediaPath))
        {
            return;
        }

        try
        {
            if (MediaMode == BackgroundMode.AnimatedGif)
            {
                // Exceeding any of these limits returns before _frames is assigned, so the host
                // stays blank rather than showing a partial animation.
                const long MaxGifBytes = 25L * 1024 * 1024;
                const int MaxFrames = 180;
                const int MaxWidth = 2560;
                const int MaxHeight = 1440;
                const long MaxPixels = 30_000_000;

                if (new FileInfo(MediaPath).Length > MaxGifBytes) return;
                using var stream = File.OpenRead(MediaPath);
                var decoder = new GifBitmapDecoder(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.OnLoad);

                if (decoder.Frames.Count is < 1 or > MaxFrames) return;

                var frames = new List<BitmapSource>(decoder.Frames.Count);
                var delays = new List<int>(decoder.Frames.Count);
                // Counts the canvas area once per frame because each composed frame is a
                // full-canvas bitmap. A 1920x1080 canvas adds 2,073,600 per frame: 14 frames reach
                // 29,030,400 and pass, while the 15th reaches 31,104,000 and aborts the load.
                long pixels = 0;
                // Later frames may cover only part of the logical screen, so each one is drawn
                // over the canvas left by the previous frame's disposal method.
                int canvasWidth = ReadMetaInt(decoder.Metadata, "/logscrdesc/Width", 0);
                int canvasHeight = ReadMetaInt(decoder.Metadata, "/logscrdesc/Height", 0);
                // A logical-screen width or height that is missing or 0 falls back to the first
                // frame's pixel size.
                if (canvasWidth < 1) canvasWidth = decoder.Frames[0].PixelWidth;
                if (canvasHeight < 1) canvasHeight = decoder.Frames[0].PixelHeight;
                if (canvasWidth > MaxWidth || canvasHeight > MaxHeight) return;
                // RenderCanvas renders at 96 DPI, so these rectangle units map one-to-one onto
                // canvas pixels.
                var full = new Rect(0, 0, canvasWidth, canvasHeight);
                // Holds the canvas that the next frame is drawn over; null before the first frame,
                // which means a transparent start.
                BitmapSource? background = null;
                foreach (var frame in decoder.Frames)
                {
                    if (frame.PixelWidth > MaxWidth || frame.PixelHeight > MaxHeight) return;
                    pixels += (long)canvasWidth * canvasHeight;
                    if (pixels > MaxPixels) return;
                    frame.Freeze();
                    // The frame's offset comes from its image descriptor and defaults to the
                    // top-left corner; its size is the frame's own pixel size.
                    var area = new Rect(
                        ReadMetaInt(frame.Metadata, "/imgdesc/Left", 0),
                        ReadMetaInt(frame.Metadata, "/imgdesc/Top", 0),
                        frame.PixelWidth,
                        frame.PixelHeight);
                    var under = background;
                    // Produces a complete picture: the current background stretched over the whole
                    // canvas, then this frame at its offset.
                    var composed = RenderCanvas(canvasWidth, canvasHeight, dc =>
                    {
                        if (under != null) dc.DrawImage(under, full);
                        dc.DrawImage(frame, area);
                    });
                    frames.Add(composed);
                    delays.Add(ReadDelayMs(frame));
                    // Disposal 2 clears the frame's area, 3 restores the previous canvas.
                    int disposal = ReadMetaInt(frame.Metadata, "/grctlext/Disposal", 0);
                    if (disposal == 2)
                    {
                        background = RenderCanvas(canvasWidth, canvasHeight, dc =>
                        {
                            // The clip excludes the frame's rectangle, so the copy of the composed
                            // canvas keeps everything except that area, which stays transparent.
                            dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                                new RectangleGeometry(full), new RectangleGeometry(area)));
                            dc.DrawImage(composed, full);
                            dc.Pop();
                        });
                    }
                    else if (disposal != 3)
                    {
                        // For any disposal value other than 2 or 3, this frame's result stays for
                        // the next frame. For 3, background is left unchanged, so the next frame
                        // is drawn over the canvas from before this one.
                        background = composed;
                    }
                }
                // Reached only when every frame passed the checks, so a file is never half-loaded.
                _frames = frames.ToArray();
                _delays = delays.ToArray();
            }
            else
            {
                // With the OnLoad cache, the whole stream is read during EndInit, so the using
                // block can close the file afterwards.
                using var stream = File.OpenRead(MediaPath);
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                bitmap.Freeze();
                _frames = new[] { bitmap };
                // This delay is never used for timing, because UpdateTimer needs AnimatedGif mode
                // and at least two frames before it starts.
                _delays = new[] { 1000 };
            }

            // At least one frame exists here: the GIF path rejects a zero frame count, and the
            // static path always stores one bitmap.
            _image.Source = _frames[0];
            ApplyVisuals();
            UpdateTimer();
        }
        catch
        {
            // Any I/O or decode failure leaves the host blank instead of throwing out of a
            // property change or the Loaded event.
            _frames = Array.Empty<BitmapSource>();
            _delays = Array.Empty<int>();
            _image.Source = null;
            StopTimer();
        }
    }

    private static int ReadDelayMs(BitmapFrame frame)
    {
        // The Graphic Control Extension stores per-frame delay in 1/100s of a
        // second as a ushort. Clamp it so a corrupt file cannot make the
        // timer spin, and fall back to 100 ms (10 fps) when the metadata
        // is absent.
        var d = ReadMetaInt(frame.Metadata, "/grctlext/Delay", -1);
        // A stored 5 gives 50 ms and 0 gives 0, which is raised to 20 ms. A stored 300 gives 3000
        // ms, which is capped at 2000 ms.
        return d < 0 ? 100 : Math.Clamp(d * 10, 20, 2000);
    }

    private static int ReadMetaInt(ImageMetadata metadata, string query, int fallback)
    {
        try
        {
            // Only ushort or byte values count; a missing query, a value of another type, or a
            // metadata exception all give the fallback.
            if (metadata is BitmapMetadata meta && meta.ContainsQuery(query))
            {
                var value = meta.GetQuery(query);
                if (value is ushort or byte) return Convert.ToInt32(value);
            }
        }
        catch
        {
            // ignore - fall through to default
        }

        return fallback;
    }

    /// <summary>
    /// Runs the drawing callback synchronously into a DrawingVisual, then rasterizes it into a
    /// frozen premultiplied-BGRA bitmap of exactly width by height pixels at 96 DPI.
    /// </summary>
    private static BitmapSource RenderCanvas(int width, int height, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private void ApplyVisuals()
    {
        _image.Opacity = Math.Clamp(MediaOpacity, 0, 1);
        // Fill covers the area and may crop, Fit letterboxes, and Center or any other value draws
        // at native size.
        _image.Stretch = MediaFit switch
        {
            BackgroundFit.Fill => Stretch.UniformToFill,
            BackgroundFit.Fit => Stretch.Uniform,
            _ => Stretch.None
        };
        // Only Center centers the image; every other fit stretches the alignment so the Stretch
        // mode controls the layout.
        _image.HorizontalAlignment = MediaFit == BackgroundFit.Center
            ? System.Windows.HorizontalAlignment.Center
            : System.Windows.HorizontalAlignment.Stretch;
        _image.VerticalAlignment = MediaFit == BackgroundFit.Center
            ? System.Windows.VerticalAlignment.Center
            : System.Windows.VerticalAlignment.Stretch;
        // Only a positive blur adds an effect, and NaN also yields null; a blur of 30 is capped at
        // radius 18.
        _image.Effect = !(MediaBlur > 0)
            ? null
            : new BlurEffect { Radius = Math.Clamp(MediaBlur, 0, 18), RenderingBias = RenderingBias.Performance };
    }

    private void UpdateTimer()
    {
        // The timer stops when the host is disposed, hidden, not in AnimatedGif mode, or showing a
        // single frame.
        if (_disposed || !IsVisible || MediaMode != BackgroundMode.AnimatedGif || _frames.Length < 2)
        {
            StopTimer();
            return;
        }

        // Starting the timer does not reset _frameIndex, so hiding and showing the host resumes at
        // the current frame with that frame's delay.
        _timer.Interval = TimeSpan.FromMilliseconds(_delays[Math.Clamp(_frameIndex, 0, _delays.Length - 1)]);
        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }

    private void AdvanceFrame()
    {
        if (_frames.Length < 2)
        {
            StopTimer();
            return;
        }

        // With 3 frames, index 2 wraps to 0. The new interval is that frame's delay, so each frame
        // stays on screen for its own duration.
        _frameIndex = (_frameIndex + 1) % _frames.Length;
        _image.Source = _frames[_frameIndex];
        _timer.Interval = TimeSpan.FromMilliseconds(_delays[_frameIndex]);
    }

    private void StopTimer()
    {
        if (_timer.IsEnabled) _timer.Stop();
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the released state matches the empty state that Reload
        // produces.
        if (_disposed) return;
        _disposed = true;
        StopTimer();
        _frames = Array.Empty<BitmapSource>();
        _delays = Array.Empty<int>();
        _image.Source = null;
    }
}
