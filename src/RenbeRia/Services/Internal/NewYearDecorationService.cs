/*
 * Shows a seasonal ribbon decoration in Revit. Inside a date window, it adds snowfall animations
 * to the panel grids of the ribbon tab that holds the "ModPlus" scroll bar, and it swaps the large
 * icon of the mpUserInfo button for an alternate image. The on/off state lives in the registry
 * value NewYearDecoration and in _enabled. Enable, Disable, theme changes, ribbon item
 * initialization and switchable-menu changes all lead into Update. Update clears existing
 * snowfalls and restores the default icon before adding them again, so repeated calls do not stack
 * animations; snow color, opacity and icon image follow the current Revit UI theme.
 */
namespace RenbeRia.Services.Internal
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using Autodesk.Revit.UI;
    using Autodesk.Revit.UI.Events;
    using Autodesk.Windows;
    using ModPlusAPI;
    using WpfSnowfall;
    using WpfSnowfall.Models;
    using static Xceed.Wpf.AvalonDock.Controls.Extentions;
    using RibbonButton = Autodesk.Windows.RibbonButton;
    using RibbonItem = Autodesk.Windows.RibbonItem;

    internal class NewYearDecorationService
    {
        /// <summary>
        /// Cached copy of the registry flag; Update reads it after the reset to decide whether
        /// decorations are added back.
        /// </summary>
        private bool _enabled;

        public NewYearDecorationService(UIApplication uiApplication)
        {
            // On first run the parameter is missing, so it is created as enabled; later runs read
            // the stored value instead.
            if (!RegistryUtils.HasParameter("NewYearDecoration"))
            {
                RegistryUtils.SetValue("NewYearDecoration", "true");
                _enabled = true;
            }
            else
            {
                _enabled = RegistryUtils.GetValue<bool>("NewYearDecoration");
            }

            // Each of these subscriptions triggers a full Update, so the decoration is rebuilt
            // whenever the theme or the ribbon contents change.
            uiApplication.ThemeChanged += UiApplicationOnThemeChanged;
            ComponentManager.ItemInitialized += (_, _) => Update();
            ModPlus.SwitchableMenuChanged += (_, _) => Update();
        }

        /// <summary>
        /// Persists the choice so the next session's constructor starts in the same state, then
        /// applies it at once through Update.
        /// </summary>
        internal void Enable()
        {
            _enabled = true;
            RegistryUtils.SetValue("NewYearDecoration", "true");
            Update();
        }

        /// <summary>
        /// Outside the date window Update returns early, so disabling then leaves any existing
        /// snowfall and icon as they are while still storing false.
        /// </summary>
        internal void Disable()
        {
            _enabled = false;
            RegistryUtils.SetValue("NewYearDecoration", "false");
            Update();
        }

        /// <summary>
        /// Returns true when now lies between month 12 day 25 and month 1 day 7, counting from
        /// their midnights. In month 1 on day 7 or earlier the start moves to the previous year's
        /// month 12 day 25: on day 3 of month 1 the window starts in the prior year, so the result
        /// is true. On day 8 of month 1 the start stays in the current year's month 12, now is
        /// before it, and the result is false.
        /// </summary>
        internal bool IsInDate()
        {
            var dtNow = DateTime.Now;
            var year = dtNow.Year;
            var startDate = new DateTime(year, 12, 25);
            var endDate = new DateTime(year + 1, 1, 7);
            if (dtNow.Month == 1 && dtNow.Day <= 7)
                startDate = new DateTime(year - 1, 12, 25);
            if (dtNow < startDate || dtNow > endDate)
                return false;
            return true;
        }

        private void Update()
        {
            // Outside the window nothing is touched, neither removal nor icon restore.
            if (!IsInDate())
                return;

            // Removing first keeps Update repeatable; without it each event would add another
            // Snowfall to every grid.
            RemoveDecorations();

            // The icon is reset to default before the enabled check, so a disabled state ends with
            // the normal image.
            ChangeIcons(true);

            if (_enabled)
            {
                AddDecorations();
                ChangeIcons(false);
            }
        }

        private void UiApplicationOnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Remove snow animation from MODPLUS tab (add-in menu)
        /// </summary>
        private void RemoveDecorations()
        {
            try
            {
                foreach (var panelGrid in GetRibbonPanelGrids())
                {
                    // ToList snapshots the children, because removing from Children while
                    // enumerating it would throw.
                    foreach (var snowfall in panelGrid.Children.OfType<Snowfall>().ToList())
                    {
                        panelGrid.Children.Remove(snowfall);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Add snow animation in MODPLUS tab (add-in menu)
        /// </summary>
        private void AddDecorations()
        {
            try
            {
                foreach (var panelGrid in GetRibbonPanelGrids())
                {
                    // Each grid gets its own Snowfall instance, since a WPF element can have only
                    // one parent.
                    panelGrid.Children.Add(GetNewSnowfall());
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Change user info button icon
        /// </summary>
        private void ChangeIcons(bool setDefault)
        {
            var ribbonControl = ComponentManager.Ribbon;
            // Walks to the tab named ModPlus, its panel titled ModPlus, and the first RibbonButton
            // whose Id contains mpUserInfo. The return stops after that one button is switched,
            // and if none matches nothing changes.
            foreach (var ribbonTab in ribbonControl.Tabs)
            {
                if (ribbonTab.Name != "ModPlus")
                    continue;
                foreach (var ribbonPanel in ribbonTab.Panels)
                {
                    if (ribbonPanel.Source.Title != "ModPlus")
                        continue;
                    foreach (var ribbonItem in ribbonPanel.Source.Items)
                    {
                        if (ribbonItem is RibbonButton rb && rb.Id.Contains("mpUserInfo"))
                        {
                            SwitchLargeIcon(rb, setDefault);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks one of four packed images by theme (dark or light) and by setDefault (normal or
        /// alternate); an item without a LargeImage is left alone.
        /// </summary>
        private void SwitchLargeIcon(RibbonItem ribbonItem, bool setDefault)
        {
            var largeImage = ribbonItem.LargeImage;
            if (largeImage == null)
                return;

            try
            {
                BitmapImage bi;
                var uri = "pack://application:,,,/RenbeRia_2024;component/Resources/";
                if (IsDarkTheme())
                {
                    if (setDefault)
                        bi = new BitmapImage(new Uri(uri + "UserInfo_32x32_dark.png"));
                    else
                        bi = new BitmapImage(new Uri(uri + "UserInfo_32x32_ny_dark.png"));
                }
                else
                {
                    if (setDefault)
                        bi = new BitmapImage(new Uri(uri + "UserInfo_32x32.png"));
                    else
                        bi = new BitmapImage(new Uri(uri + "UserInfo_32x32_ny.png"));
                }

                ribbonItem.LargeImage = bi;
            }
            catch
            {
                // If building the new image fails, the image captured before the try is put back.
                ribbonItem.LargeImage = largeImage;
            }
        }

        /// <summary>
        /// Dark theme gives white flakes at opacity 0.8; light theme gives blue flakes at 0.5.
        /// </summary>
        private Snowfall GetNewSnowfall()
        {
            return new Snowfall
            {
                Fill = IsDarkTheme() ? Brushes.White : new SolidColorBrush(Color.FromRgb(25, 160, 255)),
                EmissionRate = 1,
                LeaveAnimation = SnowflakeAnimation.Fade,
                OpacityFactor = IsDarkTheme() ? 0.8 : 0.5,
                ParticleSpeed = 0.7,
                ScaleFactor = 0.3,
                Visibility = Visibility.Visible
            };
        }

        /// <summary>
        /// Lazily yields grids by following a chain: the ribbon's root visual, the ScrollBar whose
        /// automation name is ModPlus, its parent DockPanel, that panel's first ItemsPresenter, and
        /// then every Grid under it that IsRibbonPanelGrid accepts. A null at any step yields no
        /// grids. Because this is an iterator, lookup errors surface while callers enumerate,
        /// inside their try blocks.
        /// </summary>
        private IEnumerable<Grid> GetRibbonPanelGrids()
        {
            var rootVisual = PresentationSource.FromDependencyObject(ComponentManager.Ribbon)?.RootVisual;
            var scrollBar = rootVisual?
                .FindVisualChildren<ScrollBar>()
                .FirstOrDefault(sb => sb.GetValue(System.Windows.Automation.AutomationProperties.NameProperty) as string == "ModPlus");
            if (scrollBar?.Parent is DockPanel dockPanel)
            {
                var itemsPresenter = dockPanel.FindVisualChildren<ItemsPresenter>().FirstOrDefault();
                if (itemsPresenter != null)
                {
                    foreach (var grid in itemsPresenter.FindVisualChildren<Grid>())
                    {
                        if (IsRibbonPanelGrid(grid))
                            yield return grid;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts only grids with no logical Parent whose children are exactly two Borders, or two
        /// Borders plus one Snowfall. The second case lets RemoveDecorations find grids that
        /// AddDecorations already changed, since their child count has become 3.
        /// </summary>
        private bool IsRibbonPanelGrid(Grid grid)
        {
            if (grid.Parent != null)
                return false;
            if (grid.Children.Count == 2 && grid.Children.OfType<Border>().Count() == 2)
                return true;
            if (grid.Children.Count == 3 && grid.Children.OfType<Border>().Count() == 2 && grid.Children.OfType<Snowfall>().Count() == 1)
                return true;
            return false;
        }

        private bool IsDarkTheme() => UIThemeManager.CurrentTheme == UITheme.Dark;
    }
}
