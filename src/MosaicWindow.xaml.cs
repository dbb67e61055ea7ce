/*
 * Shows one overlay panel that covers part of the screen, either with a pattern brush from its
 * resources or with a pixelated capture of the screen beneath it. The properties App sets route
 * into UpdateWindowStyle, ApplyPatternBrush, CaptureBackground and UpdateAutoRefreshTimer. These
 * need a loaded window, so Window_Loaded applies them again. A capture can start on load, at the
 * end of a move or resize, on F5, from the menu, on a block-size change or on a timer tick;
 * _isCapturing allows only one at a time. Dragging and the resize grips hand the mouse to the
 * system's own move and size loop. Creating and removing panels is delegated to App so that its
 * registry stays accurate.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MosaicOverlayTool
{
    public partial class MosaicWindow : Window
    {
        /// <summary>
        /// Pattern names are compared as exact strings; any name other than "Capture", "DotGrid" or
        /// "Stripes" gets the checkerboard brush.
        /// </summary>
        private string _patternType = "Checkerboard";
        private int _blockSize = 8;
        private bool _clickThrough;
        private bool _autoRefresh;
        /// <summary>
        /// Set from the start of CaptureBackground until the finally block of its dispatched work;
        /// the timer and every capture trigger check it to prevent overlapping captures.
        /// </summary>
        private bool _isCapturing;
        /// <summary>
        /// Created on the first enable and reused after that, so repeated toggling never adds a
        /// second Tick handler.
        /// </summary>
        private DispatcherTimer? _autoRefreshTimer;

        public bool ClickThrough
        {
            get => _clickThrough;
            set
            {
                // The field is stored before the style update so that UpdateWindowStyle reads the
                // new value; before load, the value is only stored.
                _clickThrough = value;
                UpdateWindowStyle();
            }
        }

        public string PatternType
        {
            get => _patternType;
            set
            {
                _patternType = value;
                ApplyPatternBrush();
            }
        }

        public int BlockSize
        {
            get => _blockSize;
            set
            {
                // The block size affects only the pixelated capture, so the pattern modes just
                // store the value.
                _blockSize = value;
                if (_patternType == "Capture") CaptureBackground();
            }
        }

        public bool AutoRefresh
        {
            get => _autoRefresh;
            set
            {
                _autoRefresh = value;
                UpdateAutoRefreshTimer();
            }
        }

        public MosaicWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // App assigned the properties before the window was loaded, when UpdateWindowStyle
            // returned early, so the style and brush are applied here.
            UpdateWindowStyle();
            ApplyPatternBrush();
            
            var helper = new WindowInteropHelper(this);
            HwndSource source = HwndSource.FromHwnd(helper.Handle);
            // The hook is needed to see WM_EXITSIZEMOVE, which marks the end of a drag or resize.
            source.AddHook(HwndHook);

            // In Capture mode, ApplyPatternBrush has already started a capture, so this call stops
            // at the _isCapturing check.
            if (_patternType == "Capture")
            {
                CaptureBackground();
            }
            UpdateAutoRefreshTimer();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Stopping the timer keeps a Tick from starting a capture on a window that is closing.
            _autoRefreshTimer?.Stop();
        }

        /// <summary>
        /// Recaptures once when the user finishes moving or resizing, not at every step along the
        /// way.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // WM_EXITSIZEMOVE
            if (msg == 0x0232 && _patternType == "Capture")
            {
                CaptureBackground();
            }
            return IntPtr.Zero;
        }

        private void UpdateWindowStyle()
        {
            // The window handle does not exist before load; Window_Loaded calls this method again
            // once it does.
            if (!IsLoaded) return;

            var hwnd = new WindowInteropHelper(this).Handle;
            long extendedStyle = NativeMethods.GetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();

            // With WS_EX_TRANSPARENT set on a layered window, mouse input passes through to the
            // windows underneath, so the panel can no longer be dragged or given a context menu.
            if (_clickThrough)
            {
                extendedStyle |= NativeMethods.WS_EX_TRANSPARENT;
                extendedStyle |= NativeMethods.WS_EX_LAYERED; // Ensure layered is kept
                OverlayBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 20, 20, 20));
                // Window_MouseLeave leaves the grips alone on a click-through panel, so any shown on
                // mouse enter are collapsed here.
                ResizeGrips.Visibility = Visibility.Collapsed;
            }
            else
            {
                // Only the transparent bit is cleared; every other extended style bit read above
                // is kept.
                extendedStyle &= ~NativeMethods.WS_EX_TRANSPARENT;
                extendedStyle |= NativeMethods.WS_EX_LAYERED; // Ensure layered is kept
                OverlayBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(93, 95, 239));
            }

            NativeMethods.SetWindowLong(hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(extendedStyle));
        }

        private void ApplyPatternBrush()
        {
            // PatternGrid and the brush resources exist only once InitializeComponent has run.
            if (!IsInitialized) return;

            // Capture mode draws a screenshot instead of a resource brush.
            if (_patternType == "Capture")
            {
                CaptureBackground();
            }
            else
            {
                // For example, "Stripes" maps to "StripesBrush", while "Checkerboard" and any
                // unknown name map to "CheckerboardBrush".
                string brushKey = _patternType switch
                {
                    "DotGrid" => "DotGridBrush",
                    "Stripes" => "StripesBrush",
                    _ => "CheckerboardBrush"
                };

                // If the key is missing, the current background stays as it is.
                if (Resources.Contains(brushKey))
                {
                    PatternGrid.Background = (System.Windows.Media.Brush)Resources[brushKey];
                }
            }
        }

        public void CaptureBackground()
        {
            // Before load there is no usable position or handle; a capture already in flight also
            // makes this call return immediately.
            if (!IsLoaded || _isCapturing) return;
            _isCapturing = true;

            // Saved so the finally block can restore exactly the previous value.
            double prevOpacity = MainGrid.Opacity;
            // The panel's content is made fully transparent so the screen copy shows what lies
            // beneath it, not the panel; the window's Opacity, which is saved and duplicated, stays.
            MainGrid.Opacity = 0; 

            // Left, Top, Width and Height are in device-independent units, while CopyFromScreen
            // takes physical pixels; at 150% scaling, a 300x150 panel at (100,50) is copied as
            // 450x225 pixels at (150,75).
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double left = this.Left * dpi.DpiScaleX;
            double top = this.Top * dpi.DpiScaleY;
            double w = this.Width * dpi.DpiScaleX;
            double h = this.Height * dpi.DpiScaleY;

            // The 50 ms wait runs off the UI thread, so the dispatcher is free to render the
            // zero-opacity frame before the screen is copied back on the UI thread.
            Task.Run(() =>
            {
                Thread.Sleep(50); 

                Dispatcher.Invoke(() =>
                {
                    try
                    {
                        if (w > 0 && h > 0)
                        {
                            using (var bmp = new Bitmap((int)w, (int)h))
                            {
                                using (var g = System.Drawing.Graphics.FromImage(bmp))
                                {
                                    g.CopyFromScreen((int)left, (int)top, 0, 0, new System.Drawing.Size((int)w, (int)h));
                                }

                                using (var pixelated = Pixelate(bmp, _blockSize))
                                {
                                    // GetHbitmap creates a GDI bitmap that
                                    // CreateBitmapSourceFromHBitmap copies from; the finally block
                                    // deletes that GDI bitmap even if the conversion throws.
                                    IntPtr hBitmap = pixelated.GetHbitmap();
                                    try
                                    {
                                        var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                                            hBitmap, 
                                            IntPtr.Zero, 
                                            System.Windows.Int32Rect.Empty, 
                                            BitmapSizeOptions.FromEmptyOptions());

                                        PatternGrid.Background = new System.Windows.Media.ImageBrush(source);
                                    }
                                    finally
                                    {
                                        NativeMethods.DeleteObject(hBitmap);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                    finally
                    {
                        // Runs on every outcome, including a zero size and a caught exception, so
                        // the panel never stays invisible and later captures are not blocked.
                        MainGrid.Opacity = prevOpacity;
                        _isCapturing = false;
                    }
                });
            });
        }

        /// <summary>
        /// Pixelates an image by shrinking it with bilinear averaging and enlarging it again with
        /// nearest-neighbour sampling; for example, 300x150 with block size 8 shrinks to 37x18, and
        /// each resulting colour then fills a block of about 8x8 pixels.
        /// </summary>
        private Bitmap Pixelate(Bitmap orig, int pixelSize)
        {
            int width = orig.Width;
            int height = orig.Height;
            // Zero or negative dimensions are clamped to 1, so Bitmap is always given a positive
            // size.
            if (width <= 0) width = 1;
            if (height <= 0) height = 1;

            var result = new Bitmap(width, height);
            using (var g = System.Drawing.Graphics.FromImage(result))
            {
                int scaledW = width / pixelSize;
                int scaledH = height / pixelSize;
                // When the region is smaller than one block, it shrinks to a single pixel, and the
                // whole panel becomes one averaged colour.
                if (scaledW <= 0) scaledW = 1;
                if (scaledH <= 0) scaledH = 1;

                using (var pixelBmp = new Bitmap(scaledW, scaledH))
                {
                    using (var pg = System.Drawing.Graphics.FromImage(pixelBmp))
                    {
                        pg.InterpolationMode = InterpolationMode.Bilinear;
                        pg.DrawImage(orig, 0, 0, scaledW, scaledH);
                    }

                    // Nearest-neighbour sampling keeps hard block edges, and the half-pixel offset
                    // lines the enlarged blocks up with the image edges.
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(pixelBmp, 0, 0, width, height);
                }
            }
            return result;
        }

        /// <summary>
        /// The DispatcherTimer ticks on the UI thread, so its captures run in sequence with all
        /// other UI work.
        /// </summary>
        private void UpdateAutoRefreshTimer()
        {
            if (_autoRefresh)
            {
                if (_autoRefreshTimer == null)
                {
                    _autoRefreshTimer = new DispatcherTimer();
                    _autoRefreshTimer.Interval = TimeSpan.FromSeconds(1);
                    // The tick checks the mode each time, so the timer can keep running in a
                    // pattern mode and resumes capturing once Capture is chosen again.
                    _autoRefreshTimer.Tick += (s, e) =>
                    {
                        if (_patternType == "Capture" && !_isCapturing)
                        {
                            CaptureBackground();
                        }
                    };
                }
                _autoRefreshTimer.Start();
            }
            else
            {
                _autoRefreshTimer?.Stop();
            }
        }

        /// <summary>
        /// On hover, only a panel that is not click-through shows its grips and switches to the
        /// hover border colour; Window_MouseLeave restores the normal colour that UpdateWindowStyle
        /// also uses.
        /// </summary>
        private void Window_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_clickThrough)
            {
                ResizeGrips.Visibility = Visibility.Visible;
                OverlayBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(143, 144, 255));
            }
        }

        private void Window_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_clickThrough)
            {
                ResizeGrips.Visibility = Visibility.Collapsed;
                OverlayBorder.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(93, 95, 239));
            }
        }

        /// <summary>
        /// Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes the system
        /// treat the press as a title-bar drag; when the drag ends, WM_EXITSIZEMOVE arrives in
        /// HwndHook.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_clickThrough && e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(new WindowInteropHelper(this).Handle, NativeMethods.WM_NCLBUTTONDOWN, (IntPtr)NativeMethods.HTCAPTION, IntPtr.Zero);
            }
        }

        /// <summary>
        /// The hit-test code passed in tells the system which edge or corner the size loop should
        /// move.
        /// </summary>
        private void ResizeWindow(int hitTest)
        {
            if (!_clickThrough)
            {
                NativeMethods.ReleaseCapture();
                NativeMethods.SendMessage(new WindowInteropHelper(this).Handle, NativeMethods.WM_NCLBUTTONDOWN, (IntPtr)hitTest, IntPtr.Zero);
            }
        }

        private void Resize_TopLeft(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTTOPLEFT);
        private void Resize_Top(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTTOP);
        private void Resize_TopRight(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTTOPRIGHT);
        private void Resize_Left(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTLEFT);
        private void Resize_Right(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTRIGHT);
        private void Resize_BottomLeft(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTBOTTOMLEFT);
        private void Resize_Bottom(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTBOTTOM);
        private void Resize_BottomRight(object sender, System.Windows.Input.MouseButtonEventArgs e) => ResizeWindow(NativeMethods.HTBOTTOMRIGHT);

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // This needs keyboard focus on the panel.
            if (e.Key == System.Windows.Input.Key.F5 && _patternType == "Capture")
            {
                CaptureBackground();
            }
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // The check mark is refreshed on every opening because AutoRefresh can also be set by
            // App.
            MenuAutoRefresh.IsChecked = _autoRefresh;
        }

        /// <summary>
        /// Creates a panel with App's default settings, offset 20 units from this one; unlike
        /// Duplicate, it does not copy this panel's settings.
        /// </summary>
        private void Menu_Add_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).CreateNewMosaic(Left + 20, Top + 20);
        }

        private void Menu_Duplicate_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).DuplicateMosaic(this);
        }

        private void Menu_Delete_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).DeleteMosaic(this);
        }

        private void Menu_Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_patternType == "Capture") CaptureBackground();
        }

        private void Menu_AutoRefresh_Click(object sender, RoutedEventArgs e)
        {
            AutoRefresh = !AutoRefresh;
        }

        private void Menu_BlockSize_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // The menu item's Tag holds the block size as text; a Tag that is missing or not
                // numeric leaves the size unchanged.
                if (int.TryParse(item.Tag?.ToString(), out int size))
                {
                    BlockSize = size;
                }
            }
        }

        private void Menu_Opacity_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // The Tag strings use a dot as the decimal separator whatever the user's culture.
                if (double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double opacity))
                {
                    // This sets the whole window's opacity, which ExitApplication saves and
                    // DuplicateMosaic copies.
                    Opacity = opacity;
                }
            }
        }

        private void Menu_Pattern_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.Tag != null)
            {
                // The Tag text becomes the pattern name as it is, so it must match one of the
                // names that ApplyPatternBrush compares against.
                PatternType = item.Tag.ToString()!;
            }
        }

        private void Menu_ClickThroughOn_Click(object sender, RoutedEventArgs e)
        {
            // Once this is on, the panel stops receiving mouse input, and only App's
            // DisableClickThroughAll can turn it off again.
            ClickThrough = true;
        }

        private void Menu_ClickThroughOff_Click(object sender, RoutedEventArgs e)
        {
            ClickThrough = false;
        }

        /// <summary>
        /// The call goes through App so that its registry is cleared together with the windows.
        /// </summary>
        private void Menu_ClearAll_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).ClearAllMosaics();
        }

        /// <summary>
        /// Ending the application from a panel goes through the same path as the tray's exit item,
        /// so all open panels are saved first.
        /// </summary>
        private void Menu_Exit_Click(object sender, RoutedEventArgs e)
        {
            ((App)System.Windows.Application.Current).ExitApplication();
        }
    }
}
