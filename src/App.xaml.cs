/*
 * Runs a tray-resident WPF application that keeps a set of overlay panels (MosaicWindow) on screen
 * and stores them between runs. Startup builds the tray menu and a hidden message window for
 * global hotkeys, then recreates each panel saved in the settings. The _mosaics list is the shared
 * registry of open panels. It is filled only through CreateMosaicWindow and emptied by
 * DeleteMosaic, ClearAllMosaics, ExitApplication and each panel's Closed handler. Tray items,
 * hotkeys and the panels' own menus all call the same public methods. ExitApplication is the only
 * path that saves the list and ends the process.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace MosaicOverlayTool
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Registry of open panels, capped at 100 by CreateMosaicWindow; toggling, the
        /// click-through reset and saving all iterate over it.
        /// </summary>
        private readonly List<MosaicWindow> _mosaics = new();
        private NotifyIcon? _notifyIcon;
        private Window? _hotkeyWindow;
        private IntPtr _hotkeyWindowHandle;
        /// <summary>
        /// Starts true because every panel is shown as soon as it is created.
        /// </summary>
        private bool _mosaicsVisible = true;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // With the default OnLastWindowClose mode, closing every panel (for example through
            // ClearAllMosaics) would end the process; here only Shutdown in ExitApplication does.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            SetupTrayIcon();
            SetupHotkeyWindow();

            // Load and create saved mosaics
            var settings = SettingsManager.Load();
            // Each saved entry goes through CreateMosaicWindow, so the 100-panel cap applies here
            // too and any entries beyond it are dropped.
            foreach (var ws in settings.Windows)
            {
                CreateMosaicWindow(ws);
            }
        }

        private void SetupTrayIcon()
        {
            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = CreateAppIcon();
            _notifyIcon.Text = "Mosaic Overlay Tool";
            _notifyIcon.Visible = true;

            var contextMenu = new ContextMenuStrip();
            // Each menu lambda calls the same method as the matching hotkey or panel menu entry,
            // so their behaviour stays identical.
            contextMenu.Items.Add("新しいモザイク追加", null, (s, ev) => CreateNewMosaicAtCenter());
            contextMenu.Items.Add("全モザイク表示/非表示 (Ctrl+Shift+M)", null, (s, ev) => ToggleMosaicsVisibility());
            contextMenu.Items.Add("全モザイクのクリック透過を解除", null, (s, ev) => DisableClickThroughAll());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("すべてのモザイクを削除 (Ctrl+Shift+Delete)", null, (s, ev) => ClearAllMosaics());
            contextMenu.Items.Add(new ToolStripSeparator());
            contextMenu.Items.Add("終了", null, (s, ev) => ExitApplication());

            _notifyIcon.ContextMenuStrip = contextMenu;
        }

        /// <summary>
        /// Draws a 16x16 icon with four 5x5 squares at offsets 2 and 9, leaving a 2-pixel gap
        /// around and between them; if drawing fails, the stock application icon is used instead.
        /// </summary>
        private Icon CreateAppIcon()
        {
            try
            {
                using (var bitmap = new Bitmap(16, 16))
                {
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(System.Drawing.Color.FromArgb(93, 95, 239));
                        using (var brush = new SolidBrush(System.Drawing.Color.White))
                        {
                            g.FillRectangle(brush, 2, 2, 5, 5);
                            g.FillRectangle(brush, 9, 2, 5, 5);
                            g.FillRectangle(brush, 2, 9, 5, 5);
                            g.FillRectangle(brush, 9, 9, 5, 5);
                        }
                    }
                    return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
                }
            }
            catch
            {
                return SystemIcons.Application;
            }
        }

        private void SetupHotkeyWindow()
        {
            // EnsureHandle creates the native window without showing it, which gives
            // RegisterHotKey and the hook a message target.
            _hotkeyWindow = new Window();
            var helper = new WindowInteropHelper(_hotkeyWindow);
            _hotkeyWindowHandle = helper.EnsureHandle();

            RegisterGlobalHotkeys();

            var source = HwndSource.FromHwnd(_hotkeyWindowHandle);
            source.AddHook(HwndHook);
        }

        private void RegisterGlobalHotkeys()
        {
            // The ids 9001, 9002 and 9003 are matched again in HwndHook and
            // UnregisterGlobalHotkeys, so any change to them must be made in all three places.
            NativeMethods.RegisterHotKey(_hotkeyWindowHandle, 9001, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, NativeMethods.VK_M);
            NativeMethods.RegisterHotKey(_hotkeyWindowHandle, 9002, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, NativeMethods.VK_N);
            NativeMethods.RegisterHotKey(_hotkeyWindowHandle, 9003, NativeMethods.MOD_CONTROL | NativeMethods.MOD_SHIFT, NativeMethods.VK_DELETE);
        }

        private void UnregisterGlobalHotkeys()
        {
            NativeMethods.UnregisterHotKey(_hotkeyWindowHandle, 9001);
            NativeMethods.UnregisterHotKey(_hotkeyWindowHandle, 9002);
            NativeMethods.UnregisterHotKey(_hotkeyWindowHandle, 9003);
        }

        /// <summary>
        /// Marks WM_HOTKEY handled only for the three registered ids; every other message passes
        /// through untouched, and the result is always zero.
        /// </summary>
        private IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_HOTKEY = 0x0312;
            if (msg == WM_HOTKEY)
            {
                // For WM_HOTKEY, wParam carries the id that was passed to RegisterHotKey.
                int id = wParam.ToInt32();
                if (id == 9001)
                {
                    ToggleMosaicsVisibility();
                    handled = true;
                }
                else if (id == 9002)
                {
                    CreateNewMosaicAtCenter();
                    handled = true;
                }
                else if (id == 9003)
                {
                    ClearAllMosaics();
                    handled = true;
                }
            }
            return IntPtr.Zero;
        }

        private void CreateMosaicWindow(WindowSettings ws)
        {
            // Requests beyond 100 open panels are ignored without notice, whether they come from
            // startup, the menus or duplication.
            if (_mosaics.Count >= 100) return;

            // The properties are set before Show, while the window is not yet loaded; setters that
            // need a window handle do nothing at that point, and MosaicWindow's Loaded handler
            // applies those settings later.
            var win = new MosaicWindow
            {
                Left = ws.X,
                Top = ws.Y,
                Width = ws.Width,
                Height = ws.Height,
                Opacity = ws.Opacity,
                PatternType = ws.PatternType,
                ClickThrough = ws.ClickThrough,
                BlockSize = ws.BlockSize,
                AutoRefresh = ws.AutoRefresh
            };

            win.Show();
            _mosaics.Add(win);
            // A panel closed by the system (Alt+F4) leaves the list too, so it is neither shown
            // again by a toggle nor saved.
            win.Closed += (s, e) => _mosaics.Remove(win);
        }

        public void CreateNewMosaic(double left, double top)
        {
            // BlockSize and AutoRefresh are not set here, so a new panel gets whatever values
            // WindowSettings starts with.
            var ws = new WindowSettings
            {
                X = left,
                Y = top,
                Width = 300,
                Height = 150,
                Opacity = 0.8,
                PatternType = "Checkerboard",
                ClickThrough = false
            };
            CreateMosaicWindow(ws);
        }

        public void CreateNewMosaicAtCenter()
        {
            // Centres a 300x150 panel on the primary screen in device-independent units; for
            // example, a 1920x1080 screen gives Left 810 and Top 465.
            double screenWidth = SystemParameters.PrimaryScreenWidth;
            double screenHeight = SystemParameters.PrimaryScreenHeight;
            double newWidth = 300;
            double newHeight = 150;
            CreateNewMosaic((screenWidth - newWidth) / 2, (screenHeight - newHeight) / 2);
        }

        public void DuplicateMosaic(MosaicWindow source)
        {
            // The copy is offset 20 units right and down, so a copy of a copy ends up 40 units
            // from the first panel.
            var ws = new WindowSettings
            {
                X = source.Left + 20,
                Y = source.Top + 20,
                Width = source.Width,
                Height = source.Height,
                Opacity = source.Opacity,
                PatternType = source.PatternType,
                ClickThrough = source.ClickThrough,
                BlockSize = source.BlockSize,
                AutoRefresh = source.AutoRefresh
            };
            CreateMosaicWindow(ws);
        }

        public void DeleteMosaic(MosaicWindow win)
        {
            // The Contains check turns a second delete of the same panel into a no-op; the panel
            // leaves the list before Close, so the Closed handler's Remove finds nothing.
            if (_mosaics.Contains(win))
            {
                _mosaics.Remove(win);
                win.Close();
            }
        }

        public void ClearAllMosaics()
        {
            // The list is copied first because each Close raises Closed, which removes the panel
            // from _mosaics; looping over the live list while it changes would throw.
            var toClose = new List<MosaicWindow>(_mosaics);
            _mosaics.Clear();
            foreach (var win in toClose)
            {
                win.Close();
            }
        }

        public void DisableClickThroughAll()
        {
            // The setter runs UpdateWindowStyle, which clears the transparent style; this is the
            // way back to a click-through panel, since such a panel ignores the mouse and cannot
            // open its own menu.
            foreach (var win in _mosaics)
            {
                win.ClickThrough = false;
            }
        }

        public void ToggleMosaicsVisibility()
        {
            // The flag is app-wide, so panels created while hidden still appear visible; the next
            // toggle shows the hidden ones and the one after hides all of them.
            _mosaicsVisible = !_mosaicsVisible;
            foreach (var win in _mosaics)
            {
                win.Visibility = _mosaicsVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public void ExitApplication()
        {
            // Save all mosaics before exiting
            var settings = new AppSettings();
            // Collapsed panels are still in the list and are saved as well; saving happens first
            // because the closing steps below empty the list.
            foreach (var m in _mosaics)
            {
                settings.Windows.Add(new WindowSettings
                {
                    X = m.Left,
                    Y = m.Top,
                    Width = m.Width,
                    Height = m.Height,
                    Opacity = m.Opacity,
                    PatternType = m.PatternType,
                    ClickThrough = m.ClickThrough,
                    BlockSize = m.BlockSize,
                    AutoRefresh = m.AutoRefresh
                });
            }
            SettingsManager.Save(settings);

            UnregisterGlobalHotkeys();

            if (_notifyIcon != null)
            {
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }

            // Each Close is wrapped so that one panel failing to close cannot stop the remaining
            // panels from closing or Shutdown from running.
            var toClose = new List<MosaicWindow>(_mosaics);
            _mosaics.Clear();
            foreach (var win in toClose)
            {
                try { win.Close(); } catch { }
            }

            Shutdown();
        }
    }
}
