/*
 * Colors the Revit main window title from two notification levels, one for the title panel
 * background and one for the title text, plus a vivid-colors switch. Each public setter and the
 * theme-changed handler update the stored state and then call Apply. Apply runs ApplyCore on the
 * UI dispatcher, inline when already on that thread and queued otherwise. ApplyCore finds the
 * title DockPanel and TextBlock in the visual tree on every call, picks hex colors from theme- and
 * vividness-dependent tables, and turns them into cached frozen brushes. The text's original
 * foreground binding is captured before the first recoloring so that resetting both levels to None
 * can restore the untouched look.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Windows;
using RenbeRia.Models.Internal;
using Xceed.Wpf.AvalonDock.Controls;

namespace RenbeRia.Services.Internal
{
    internal class TitleColorizeService : BaseTabsService
    {
        private readonly NotifierLogger _logger = new NotifierLogger(nameof(TitleColorizeService));
        /// <summary>
        /// UI dispatcher of the Revit main window, or of the constructing thread if the window has
        /// no HwndSource; when both lookups yield null, the service stays inert because Apply
        /// returns early.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Static, so all instances share brushes; keys are the exact color strings passed to
        /// GetBrush.
        /// </summary>
        private static readonly Dictionary<string, Brush> BrushCache = new Dictionary<string, Brush>();
        /// <summary>
        /// Foreground binding found on the title text before this service first changed it. The
        /// flag below limits the lookup to one attempt, even when no binding is found, so a later
        /// read cannot pick up a state this service produced.
        /// </summary>
        private System.Windows.Data.Binding _originForegroundBinding;
        private bool _isOriginForegroundBindingRead;
        private NotifierLevel _backgroundLevel = NotifierLevel.None;
        private NotifierLevel _foregroundLevel = NotifierLevel.None;
        /// <summary>
        /// When true, saturated palettes are used, white neutral text is set, and Bold replaces
        /// SemiBold.
        /// </summary>
        private bool _vividColors;
        /// <summary>
        /// Set after a successful coloring and cleared by ResetTitle; it decides whether dropping
        /// both levels to None has anything to undo.
        /// </summary>
        private bool _isTitleModified;
        /// <summary>
        /// Cached theme flag, refreshed only in the theme-changed handler.
        /// </summary>
        private bool _isDarkTheme;

        public TitleColorizeService(UIApplication uiApplication, UIControlledApplication uiControlledApplication) 
            : base(uiApplication, uiControlledApplication)
        {
            _dispatcher = HwndSource.FromHwnd(ComponentManager.ApplicationWindow)?.Dispatcher 
                          ?? System.Windows.Threading.Dispatcher.FromThread(Thread.CurrentThread);
            _isDarkTheme = UIThemeManager.CurrentTheme == UITheme.Dark;
            UiApplication.ThemeChanged += UiApplicationOnThemeChanged;

            if (_dispatcher == null)
                _logger.Warning("Сервис создан, но Dispatcher не получен. Раскраска заголовка выполняться не будет", 
                    ".ctor");
            else
                _logger.Info($"Сервис создан. Темная тема = {IsDarkTheme()}", ".ctor");
        }

        /// <summary>
        /// Stores a new background level and recolors. An unchanged level returns before Apply, so
        /// repeated identical calls touch neither the tree nor the brushes; the other two setters
        /// follow the same pattern.
        /// </summary>
        public void SetBackgroundLevel(NotifierLevel level)
        {
            if (_backgroundLevel == level)
            {
                _logger.Info($"Уровень фона заголовка не изменился ({level}), раскраска не выполняется",
                    nameof(SetBackgroundLevel));
                return;
            }

            _logger.Info($"Уровень фона заголовка изменен: {_backgroundLevel} -> {level}", 
                nameof(SetBackgroundLevel));
            _backgroundLevel = level;
            Apply();
        }

        public void SetForegroundLevel(NotifierLevel level)
        {
            if (_foregroundLevel == level)
            {
                _logger.Info($"Уровень текста заголовка не изменился ({level}), раскраска не выполняется",
                    nameof(SetForegroundLevel));
                return;
            }

            _logger.Info($"Уровень текста заголовка изменен: {_foregroundLevel} -> {level}", 
                nameof(SetForegroundLevel));
            _foregroundLevel = level;
            Apply();
        }
        
        public void SetVividColors(bool vividColors)
        {
            if (_vividColors == vividColors)
            {
                _logger.Info($"Насыщенные цвета не изменились ({vividColors}), раскраска не выполняется",
                    nameof(SetVividColors));
                return;
            }

            _logger.Info($"Насыщенные цвета изменены: {_vividColors} -> {vividColors}", 
                nameof(SetVividColors));
            _vividColors = vividColors;
            Apply();
        }

        /// <summary>
        /// Entry point for every recolor; scheduling failures are logged, not thrown. Off the UI
        /// thread the work is queued with BeginInvoke and runs later, reading whatever the fields
        /// hold at that time.
        /// </summary>
        private void Apply()
        {
            try
            {
                if (_dispatcher == null)
                {
                    _logger.Warning("Раскраска пропущена: Dispatcher не получен", nameof(Apply));
                    return;
                }

                // A dispatcher that is shutting down would not run queued work, so nothing is
                // attempted.
                if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
                {
                    _logger.Warning("Раскраска пропущена: работа Dispatcher завершается", nameof(Apply));
                    return;
                }

                if (_dispatcher.CheckAccess())
                {
                    ApplyCore();
                }
                else
                {
                    _logger.Info("Раскраска запрошена не из потока UI, выполнение отложено через Dispatcher",
                        nameof(Apply));
                    _dispatcher.BeginInvoke(new Action(ApplyCore));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка запуска раскраски заголовка", e, nameof(Apply));
            }
        }

        /// <summary>
        /// Performs the recoloring on the UI thread. For example, in the light theme with vivid
        /// off, background Orange and foreground None, the panel gets "#FFF4E5D3".
        /// GetNeutralForegroundColor then returns null, so the original foreground is restored, and
        /// the weight is Normal.
        /// </summary>
        private void ApplyCore()
        {
            try
            {
                // Both elements are searched anew on each call. If the title bar is not in the
                // tree, nothing changes and _isTitleModified keeps its value.
                var titlePanel = GetTitlePanel();
                var titleText = GetTitleText();
                if (titlePanel == null || titleText == null)
                {
                    _logger.Warning("Раскраска не выполнена: в визуальном дереве Revit не найдены элементы заголовка. " +
                                    $"TitlePanel найден = {titlePanel != null}, TitleNameText найден = {titleText != null}",
                        nameof(ApplyCore));
                    return;
                }

                // None for both levels means no coloring; the title is reset only if this service
                // changed it earlier.
                if (_backgroundLevel == NotifierLevel.None && _foregroundLevel == NotifierLevel.None)
                {
                    if (_isTitleModified)
                    {
                        _logger.Info("Оба уровня уведомления сброшены, заголовку возвращается исходный вид",
                            nameof(ApplyCore));
                        ResetTitle(titlePanel, titleText);
                    }
                    else
                    {
                        _logger.Info("Оба уровня уведомления сброшены, заголовок не был раскрашен ранее",
                            nameof(ApplyCore));
                    }

                    return;
                }

                // Must run before the first assignment to Foreground below, because setting a
                // local value on a bound property replaces its binding.
                ReadOriginForegroundBinding(titleText);

                // A None background level maps to null, and GetBrush(null) returns null, which
                // clears the panel background while the text can still be colored.
                var background = GetBackgroundColor(_backgroundLevel);
                titlePanel.Background = GetBrush(background);

                // There are three cases. Text-only coloring uses the solo palette, a colored
                // background without a text level uses the neutral color, and both levels together
                // use the on-background palette. For example, in the dark theme with vivid on and
                // both levels Red, the background is "#8E1823" and the text "#FFD2D2".
                var foreground = _backgroundLevel == NotifierLevel.None
                    ? GetSoloForegroundColor(_foregroundLevel)
                    : _foregroundLevel == NotifierLevel.None
                        ? GetNeutralForegroundColor()
                        : GetForegroundOnBackgroundColor(_foregroundLevel);

                // A null color means no table entry applies, so the text goes back to its original
                // foreground instead of keeping an earlier brush.
                if (foreground == null)
                {
                    RestoreForeground(titleText);
                }
                else
                {
                    titleText.Foreground = GetBrush(foreground);
                }

                // Weight reflects only the text level: Normal without one, Bold with vivid colors,
                // SemiBold otherwise.
                titleText.FontWeight = _foregroundLevel == NotifierLevel.None
                    ? FontWeights.Normal
                    : _vividColors
                        ? FontWeights.Bold
                        : FontWeights.SemiBold;

                _isTitleModified = true;
                _logger.Info($"Заголовок раскрашен. Уровень фона = {_backgroundLevel}, уровень текста = {_foregroundLevel}, " +
                             $"насыщенные цвета = {_vividColors}, темная тема = {IsDarkTheme()}, " +
                             $"цвет фона = {background ?? "не задан (фон очищен)"}, цвет текста = {foreground ?? "не задан (восстановлен исходный)"}, " +
                             $"начертание = {titleText.FontWeight}",
                    nameof(ApplyCore));
            }
            catch (Exception e)
            {
                _logger.Error("Ошибка раскраски заголовка", e, nameof(ApplyCore));
            }
        }

        /// <summary>
        /// Undoes each change ApplyCore makes: background, foreground and weight.
        /// </summary>
        private void ResetTitle(DockPanel panel, TextBlock text)
        {
            panel.Background = null;
            RestoreForeground(text);
            text.FontWeight = FontWeights.Normal;
            _isTitleModified = false;
        }

        private void ReadOriginForegroundBinding(TextBlock text)
        {
            if (_isOriginForegroundBindingRead)
                return;

            _isOriginForegroundBindingRead = true;
            _originForegroundBinding =
                text.GetBindingExpression(TextBlock.ForegroundProperty)?.ParentBinding;
            _logger.Info("Исходная привязка цвета текста заголовка " +
                         (_originForegroundBinding == null ? "не найдена" : "прочитана"),
                nameof(ReadOriginForegroundBinding));
        }

        /// <summary>
        /// Reattaches the captured binding, or else removes the local value so the text falls back
        /// to its style or inherited foreground.
        /// </summary>
        private void RestoreForeground(TextBlock text)
        {
            if (_originForegroundBinding != null)
                text.SetBinding(TextBlock.ForegroundProperty, _originForegroundBinding);
            else
                text.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>
        /// Maps a level to a background color from one of four tables, chosen by theme and
        /// vividness. Any level other than Green, Orange or Red, including None, gives null.
        /// </summary>
        private string GetBackgroundColor(NotifierLevel level)
        {
            if (IsDarkTheme())
            {
                return _vividColors
                    ? level switch
                    {
                        NotifierLevel.Green => "#0E6B3A",
                        NotifierLevel.Orange => "#8F4104",
                        NotifierLevel.Red => "#8E1823",
                        _ => null
                    }
                    : level switch
                    {
                        NotifierLevel.Green => "#255847",
                        NotifierLevel.Orange => "#6A4A2A",
                        NotifierLevel.Red => "#7A3840",
                        _ => null
                    };
            }

            return _vividColors
                ? level switch
                {
                    NotifierLevel.Green => "#186B36",
                    NotifierLevel.Orange => "#A34700",
                    NotifierLevel.Red => "#9E1B1B",
                    _ => null
                }
                : level switch
                {
                    NotifierLevel.Green => "#FFDDEDE3",
                    NotifierLevel.Orange => "#FFF4E5D3",
                    NotifierLevel.Red => "#FFF0CFCF",
                    _ => null
                };
        }

        /// <summary>
        /// Text color used when no background color is set, picked from one of four tables by theme
        /// and vividness.
        /// </summary>
        private string GetSoloForegroundColor(NotifierLevel level)
        {
            if (IsDarkTheme())
            {
                return _vividColors
                    ? level switch
                    {
                        NotifierLevel.Green => "#2BFF8C",
                        NotifierLevel.Orange => "#FFB017",
                        NotifierLevel.Red => "#FF5252",
                        _ => null
                    }
                    : level switch
                    {
                        NotifierLevel.Green => "#2ECC71",
                        NotifierLevel.Orange => "#FFA726",
                        NotifierLevel.Red => "#FF6B6B",
                        _ => null
                    };
            }

            return _vividColors
                ? level switch
                {
                    NotifierLevel.Green => "#00953A",
                    NotifierLevel.Orange => "#DE5600",
                    NotifierLevel.Red => "#EE0000",
                    _ => null
                }
                : level switch
                {
                    NotifierLevel.Green => "#138D46",
                    NotifierLevel.Orange => "#D35400",
                    NotifierLevel.Red => "#FF3333",
                    _ => null
                };
        }

        /// <summary>
        /// Text color drawn over a colored background. With vivid colors the theme is ignored, and
        /// one table serves both themes.
        /// </summary>
        private string GetForegroundOnBackgroundColor(NotifierLevel level)
        {
            if (_vividColors)
            {
                return level switch
                {
                    NotifierLevel.Green => "#B4FFD6",
                    NotifierLevel.Orange => "#FFE3A8",
                    NotifierLevel.Red => "#FFD2D2",
                    _ => null
                };
            }

            if (IsDarkTheme())
            {
                return level switch
                {
                    NotifierLevel.Green => "#5CE49A",
                    NotifierLevel.Orange => "#FFC04D",
                    NotifierLevel.Red => "#FF9E9E",
                    _ => null
                };
            }

            return level switch
            {
                NotifierLevel.Green => "#0E6B34",
                NotifierLevel.Orange => "#A34200",
                NotifierLevel.Red => "#B02020",
                _ => null
            };
        }

        /// <summary>
        /// Only vivid mode forces white text over a colored background; null lets the original
        /// foreground return.
        /// </summary>
        private string GetNeutralForegroundColor()
        {
            return _vividColors ? "#FFFFFF" : null;
        }

        private bool IsDarkTheme()
        {
            return _isDarkTheme;
        }

        /// <summary>
        /// Refreshes the cached theme and recolors so the palette matches; Apply handles the event
        /// arriving off the UI thread.
        /// </summary>
        private void UiApplicationOnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            _isDarkTheme = UIThemeManager.CurrentTheme == UITheme.Dark;
            _logger.Info($"Тема Revit изменена. Темная тема = {_isDarkTheme}", nameof(UiApplicationOnThemeChanged));
            Apply();
        }

        /// <summary>
        /// Returns null for a null or empty color so callers can clear a property. Any other string
        /// is converted once, frozen and then reused from the shared cache; freezing makes the
        /// brush read-only, so one instance can serve many elements.
        /// </summary>
        private static Brush GetBrush(string color)
        {
            if (string.IsNullOrEmpty(color))
                return null;

            if (BrushCache.TryGetValue(color, out var brush))
                return brush;

            brush = (Brush)new BrushConverter().ConvertFromString(color);
            brush?.Freeze();
            BrushCache[color] = brush;
            return brush;
        }

        /// <summary>
        /// Walks the visual tree under the base class's window root for a DockPanel named
        /// TitlePanel, giving null if the root is missing or nothing matches. GetTitleText does the
        /// same for the TextBlock named TitleNameText.
        /// </summary>
        private DockPanel GetTitlePanel()
        {
            var windowRoot = GetWindowRoot();
            return windowRoot?.FindVisualChildren<DockPanel>().FirstOrDefault(t => t.Name == "TitlePanel");
        }

        private TextBlock GetTitleText()
        {
            var windowRoot = GetWindowRoot();
            return windowRoot?.FindVisualChildren<TextBlock>().FirstOrDefault(t => t.Name == "TitleNameText");
        }
    }
}
