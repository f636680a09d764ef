/*
 * Adds a small license status icon with a popup message to the caption bar of the Revit main
 * window and updates it from any thread. Init finds the caption DockPanel through the main
 * window's root visual, builds the icon grid and popup, records the window's dispatcher and
 * follows theme changes. The status, visibility and message methods return early until Init has
 * succeeded. SetWorkplaceStatus picks a themed icon for the taken or not-taken state,
 * SetVisibility shows or hides the grid, and ShowMessage opens the popup for a set time. UI
 * changes go through Invoke, which runs them on the captured dispatcher.
 */
namespace RenbeRia.Services.Internal
{
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using Autodesk.Windows;
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;
    using Xceed.Wpf.AvalonDock.Controls;
    using Timer = System.Timers.Timer;

    internal static class LicenseNotifier
    {
        private static bool _initialized;
        private static Image _image;
        private static Grid _notifierGrid;
        private static bool _isLight = true;
        private static TextBlock _messageTextBlock;
        private static Border _popupBorder;
        private static Popup _messagePopup;
        private static bool _isTaken;
        /// <summary>
        /// Dispatcher of the Revit main window, used by Invoke to touch these controls on their
        /// owning thread; null until Init finds a caption panel.
        /// </summary>
        private static Dispatcher _currentDispatcher;
        /// <summary>
        /// Set once the popup has been shown and cleared when the status changes, so ShowMessage
        /// opens it at most once per status.
        /// </summary>
        private static bool _messageShowed;

        public static void Init(UIApplication application)
        {
            try
            {
                // After a successful Init, later calls return at once. If Init throws before the
                // flag is set, the exception is swallowed and the flag stays false, so a later
                // call tries again.
                if (_initialized)
                    return;
                _isLight = UIThemeManager.CurrentTheme == UITheme.Light;
                var windowRoot = GetWindowRoot();
                // Looks for dock panels named "MainWindow_Caption" in the main window's visual
                // tree; if none is found, nothing is built and the service stays uninitialized.
                foreach (var c in windowRoot.FindVisualChildren<DockPanel>()
                             .Select(d => d as DockPanel)
                             .Where(d => d?.Name == "MainWindow_Caption"))
                {
                    if (c is not null)
                    {
                        // Prefers the dispatcher of the main window's HwndSource and falls back to
                        // the calling thread's dispatcher.
                        _currentDispatcher = HwndSource.FromHwnd(ComponentManager.ApplicationWindow)?.Dispatcher ?? Dispatcher.FromThread(Thread.CurrentThread);
                        _notifierGrid = new Grid
                        {
                            Name = "ModPlusLicenseServerStatusNotifier",
                            Visibility = Visibility.Hidden
                        };
                        // Hit testing is off, so clicks pass through the icon.
                        _image = new Image
                        {
                            Width = 16,
                            Height = 16,
                            Stretch = Stretch.None,
                            VerticalAlignment = VerticalAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Margin = new Thickness(4, 0, 4, 0),
                            IsHitTestVisible = false,
                            IsManipulationEnabled = false
                        };
                        _messageTextBlock = new TextBlock
                        {
                            Margin = new Thickness(6),
                            Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#4c4c4c"),
                            Text = ModPlusAPI.Language.GetCommonItem("licenseIssued")
                        };
                        var title = new TextBlock
                        {
                            Text = "ModPlus",
                            Margin = new Thickness(6),
                            FontWeight = FontWeights.Bold,
                            Foreground = (SolidColorBrush)new BrushConverter().ConvertFrom("#4c4c4c")
                        };
                        var sp = new StackPanel { Orientation = Orientation.Vertical };
                        sp.Children.Add(title);
                        sp.Children.Add(_messageTextBlock);
                        _popupBorder = new Border
                        {
                            Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#efefef"),
                            BorderThickness = new Thickness(1),
                            BorderBrush = (SolidColorBrush)new BrushConverter().ConvertFrom("#e0e0e0"),
                            CornerRadius = new CornerRadius(4),
                            Child = sp
                        };
                        // StaysOpen false lets a click elsewhere close the popup. It is placed to
                        // the left of the icon and shifted 18 units right and down.
                        _messagePopup = new Popup
                        {
                            AllowsTransparency = true,
                            Child = _popupBorder,
                            PlacementTarget = _image,
                            Placement = PlacementMode.Left,
                            HorizontalOffset = 18,
                            VerticalOffset = 18,
                            StaysOpen = false
                        };

                        _notifierGrid.Children.Add(_image);
                        _notifierGrid.Children.Add(_messagePopup);
                        DockPanel.SetDock(_notifierGrid, Dock.Right);
                        // Inserted at child index 3 and docked right, so the caption panel must
                        // already hold at least three children, or Insert throws and the catch
                        // ends Init.
                        c.Children.Insert(3, _notifierGrid);
                        application.ThemeChanged += ApplicationOnThemeChanged;
                        _initialized = true;

                        // По умолчанию
                        SetWorkplaceStatus(false);
                    }
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public static void SetVisibility(bool isVisible)
        {
            try
            {
                if (!_initialized)
                    return;
                // Hidden rather than Collapsed, so the grid keeps its space in the caption while
                // it is not shown.
                Invoke(() => _notifierGrid.Visibility = isVisible ? Visibility.Visible : Visibility.Hidden);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public static void SetWorkplaceStatus(bool isTaken)
        {
            try
            {
                if (!_initialized)
                    return;
                
                // A status change allows ShowMessage to show the popup again; setting the same
                // status again does not.
                if (_isTaken != isTaken)
                    _messageShowed = false;
                
                _isTaken = isTaken;
                // Four icons cover two themes and two states. E.g. dark theme with a taken
                // workplace gives LicenseIsTaken16_dark.png.
                var icon = _isLight
                    ? isTaken ? "LicenseIsTaken16.png" : "LicenseIsNotTaken16.png"
                    : isTaken
                        ? "LicenseIsTaken16_dark.png"
                        : "LicenseIsNotTaken16_dark.png";
                Invoke(() =>
                {
                    _image.Source = new BitmapImage(new Uri(
                        "pack://application:,,,/RenbeRia_2024;component/Resources/" + icon));
                    // A status change also closes any message that is still on screen.
                    _messagePopup.IsOpen = false;
                });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public static void ShowMessage(int duration = 2000)
        {
            try
            {
                if (!_initialized)
                    return;
                // Requires a visible icon grid and no message shown since the last status change.
                if (_notifierGrid.Visibility != Visibility.Visible)
                    return;

                if (_messageShowed)
                    return;
                _messageShowed = true;

                // show popup
                var t = new Timer(duration);
                t.AutoReset = false;
                t.Elapsed += (_, _) =>
                {
                    Invoke(() => _messagePopup.IsOpen = false);
                    t.Dispose();
                };
                t.Start();
                Invoke(() => _messagePopup.IsOpen = true);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public static void ReSetMessage()
        {
            // Reloads the message text from the localized common item; before Init has captured a
            // dispatcher, Invoke skips it.
            Invoke(() => _messageTextBlock.Text = ModPlusAPI.Language.GetCommonItem("licenseIssued"));
        }

        private static Visual GetWindowRoot()
        {
            try
            {
                // Returns null when no HwndSource wraps the main window handle or the lookup
                // throws.
                return HwndSource.FromHwnd(ComponentManager.ApplicationWindow)?.RootVisual;
            }
            catch
            {
                return null;
            }
        }

        private static void Invoke(Action action)
        {
            try
            {
                // https://forums.autodesk.com/t5/revit-api-forum/control-can-only-be-accessed-from-one-ui-thread-exception/td-p/8162209
                if (_currentDispatcher == null || _currentDispatcher.HasShutdownStarted || _currentDispatcher.HasShutdownFinished)
                    return;
                // On the owning thread the action runs at once. From any other thread it is queued
                // with BeginInvoke and the caller doesn't wait, so exceptions from a queued action
                // are not caught here.
                if (_currentDispatcher.CheckAccess())
                    action();
                else
                    _currentDispatcher.BeginInvoke(action);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        private static void ApplicationOnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            try
            {
                // Reads the new theme and reapplies the current status so the icon matches it;
                // this also closes the popup.
                _isLight = UIThemeManager.CurrentTheme == UITheme.Light;
                SetWorkplaceStatus(_isTaken);
            }
            catch
            {
                //ignore
            }
        }
    }

}
