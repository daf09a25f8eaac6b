/*
 * Shows a small popup window in the bottom-right corner of the work area to announce a received
 * file, with a button that opens Explorer with the saved file selected. ShowFileReceived moves the
 * work onto the application dispatcher. BuildWindow assembles a borderless, transparent, topmost
 * window holding a close button, an icon, a title, a message and an optional action button.
 * ShowToast then positions the window, shows it and closes it when a timer fires. Nothing happens
 * when there is no current Application.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Diagnostics;

namespace SolbeZa.Core.Util
{
    /// <summary>
    /// Кастомный всплывающий тост в стиле macOS.
    /// Кнопка закрытия встроена прямо в пузырь — на Win11 не перекрывается.
    /// </summary>
    public static class ToastHelper
    {
        /// <summary>
        /// BeginInvoke lets callers on any thread use this; it returns before the window exists.
        /// </summary>
        public static void ShowFileReceived(string fileName, string savedPath)
        {
            Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The message puts the file name and the target folder on separate lines. A null
                // folder from GetDirectoryName just adds nothing to the text.
                var win = BuildWindow("\uE8A5", "Файл получен",
                    fileName + "\nСохранён в " + System.IO.Path.GetDirectoryName(savedPath),
                    "Открыть папку", () =>
                    {
                        // The "/select," argument makes Explorer open the containing folder with
                        // the file highlighted. The path is quoted so spaces survive, and launch
                        // failures are ignored.
                        try { Process.Start(new ProcessStartInfo("explorer.exe",
                            "/select,\"" + savedPath + "\"") { UseShellExecute = true }); }
                        catch { }
                    });
                ShowToast(win);
            }));
        }

        /// <summary>
        /// Left comes from the fixed 320 width. Example: with a work-area right edge of 1920, Left
        /// = 1920 - 320 - 14 = 1586. Top waits for SizeChanged because SizeToContent sets the
        /// height only during layout.
        /// </summary>
        private static void ShowToast(Window win, int durationMs = 4500)
        {
            var area = SystemParameters.WorkArea;
            win.Left = area.Right  - win.Width  - 14;
            // The handler also runs on any later resize, which keeps the bottom edge 14 px above
            // the work area's bottom.
            win.SizeChanged += (_, e) => win.Top = area.Bottom - e.NewSize.Height - 14;
            win.Show();

            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(durationMs)
            };
            // The timer is stopped first so it fires once. Close is guarded because a button may
            // already have closed the window.
            timer.Tick += (_, _) => { timer.Stop(); try { win.Close(); } catch { } };
            timer.Start();
        }

        /// <summary>
        /// With no actionLabel or action, the popup has no action button.
        /// </summary>
        private static Window BuildWindow(
            string icon, string title, string message,
            string? actionLabel = null, Action? action = null)
        {
            // ── корневое окно ────────────────────────────────────────────
            var win = new Window
            {
                Width                = 320,
                SizeToContent        = SizeToContent.Height,
                WindowStyle          = WindowStyle.None,
                ResizeMode           = ResizeMode.NoResize,
                ShowInTaskbar        = false,
                Topmost              = true,
                AllowsTransparency   = true,
                // не даём Windows 11 рисовать лайт-тень ДО того как прозрачность активируется
                Background           = Brushes.Transparent,
                WindowStartupLocation = WindowStartupLocation.Manual
            };

            // ── пузырь ───────────────────────────────────────────────────
            var border = new Border
            {
                CornerRadius    = new CornerRadius(12),
                Background      = new SolidColorBrush(Color.FromArgb(245, 255, 255, 255)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
                BorderThickness = new Thickness(0.5),
                Padding         = new Thickness(14, 12, 14, 12),
            };
            // одна тень c нормальным радиусом — без наложения двух эффектов
            border.Effect = new DropShadowEffect
            {
                Color        = Colors.Black,
                Opacity      = 0.18,
                BlurRadius   = 16,
                ShadowDepth  = 0
            };

            // Order of adds matters: the close button docks right, the icon docks left, and the
            // text panel is added last so LastChildFill gives it the width left between them.
            var dock = new DockPanel { LastChildFill = true };

            // ── кнопка закрытия (встроена в пузырь, справа) ──────────────
            var btnClose = new Button
            {
                Content            = "\uE711", // закрыть
                FontFamily         = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                FontSize           = 10,
                Width              = 22,
                Height             = 22,
                Background         = Brushes.Transparent,
                BorderBrush        = Brushes.Transparent,
                Foreground         = new SolidColorBrush(Color.FromRgb(120, 120, 120)),
                Cursor             = Cursors.Hand,
                VerticalAlignment  = VerticalAlignment.Top,
                Margin             = new Thickness(6, 0, 0, 0)
            };
            // Closes without running any action.
            btnClose.Click += (_, _) => { try { win.Close(); } catch { } };
            DockPanel.SetDock(btnClose, Dock.Right);
            dock.Children.Add(btnClose);

            // ── иконка ───────────────────────────────────────────────────
            var iconBlock = new TextBlock
            {
                Text              = icon,
                FontFamily        = new FontFamily("Segoe Fluent Icons,Segoe MDL2 Assets"),
                FontSize          = 22,
                VerticalAlignment = VerticalAlignment.Top,
                Margin            = new Thickness(0, 2, 12, 0),
                Foreground        = new SolidColorBrush(Color.FromRgb(0, 103, 192))
            };
            DockPanel.SetDock(iconBlock, Dock.Left);
            dock.Children.Add(iconBlock);

            // ── текст + кнопка ───────────────────────────────────────────
            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text         = title,
                FontSize     = 13,
                FontWeight   = FontWeights.SemiBold,
                Foreground   = new SolidColorBrush(Color.FromRgb(20, 20, 20)),
                TextWrapping = TextWrapping.Wrap   // переносим, не режем
            });
            panel.Children.Add(new TextBlock
            {
                Text         = message,
                FontSize     = 11,
                Margin       = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground   = new SolidColorBrush(Color.FromRgb(80, 80, 80))
            });

            // Both the label and the action are needed; either alone gives no button.
            if (actionLabel != null && action != null)
            {
                var btn = new Button
                {
                    Content         = actionLabel,
                    FontSize        = 11,
                    Margin          = new Thickness(0, 8, 0, 0),
                    Padding         = new Thickness(10, 4, 10, 4),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Background      = new SolidColorBrush(Color.FromRgb(0, 103, 192)),
                    Foreground      = Brushes.White,
                    BorderBrush     = Brushes.Transparent,
                    Cursor          = Cursors.Hand
                };
                // The action runs before Close, so an exception from it leaves the window open
                // until the timer closes it.
                btn.Click += (_, _) => { action(); try { win.Close(); } catch { } };
                panel.Children.Add(btn);
            }

            // Added last so it is the fill child.
            dock.Children.Add(panel);
            border.Child    = dock;
            win.Content     = border;

            return win;
        }
    }
}
