/*
 * Shows a weekly schedule of 7 days by 24 hours as coloured cells in a WPF grid: green for an
 * active slot and red for a blocked one. The user can paint slots by clicking and dragging. The
 * view model found on Loaded holds the slot values, and the page only mirrors them in cell
 * backgrounds, so each change goes through ApplyCellValue or is followed by RefreshAllCells. A
 * drag takes its value from the inverse of the first cell pressed and applies it to every cell
 * entered while the left button stays down. Day headers and three buttons change whole days or the
 * whole week at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorvaTra.Connector.UI.ViewModels;

namespace DorvaTra.Connector.UI.Views.Pages;

public partial class PlanningSettingsPage : UserControl
{
    /// <summary>
    /// Indexed by day 0 to 6; BuildScheduleGrid treats indexes 5 and 6 as the weekend.
    /// </summary>
    private static readonly string[] DayLabels = { "Lun", "Mar", "Mer", "Jeu", "Ven", "Sam", "Dim" };

    private static readonly SolidColorBrush ActiveBrush = new(Color.FromRgb(0x27, 0xAE, 0x60));  // green
    private static readonly SolidColorBrush BlockedBrush = new(Color.FromRgb(0xC0, 0x39, 0x2B)); // red
    /// <summary>
    /// Cell_Hover tells the hover shades apart by reference equality with ActiveBrush, so cells
    /// must always be given these shared instances.
    /// </summary>
    private static readonly SolidColorBrush ActiveHoverBrush = new(Color.FromRgb(0x2E, 0xCC, 0x71));
    private static readonly SolidColorBrush BlockedHoverBrush = new(Color.FromRgb(0xE7, 0x4C, 0x3C));
    private static readonly SolidColorBrush WeekHeaderBrush = new(Color.FromArgb(30, 0x27, 0xAE, 0x60));
    private static readonly SolidColorBrush WeekendHeaderBrush = new(Color.FromArgb(30, 0xC0, 0x39, 0x2B));

    /// <summary>
    /// Set true by a press on a cell and cleared on release; _dragValue is the value painted while
    /// it is set.
    /// </summary>
    private bool _isDragging;
    private bool _dragValue;
    /// <summary>
    /// Stays null until Loaded finds a MainWindowViewModel; Cell_MouseDown and ApplyCellValue use
    /// it unchecked, relying on cells existing only after a successful build.
    /// </summary>
    private MainWindowViewModel _vm = null!;

    /// <summary>
    /// Indexed [day, hour] and filled by BuildScheduleGrid; ApplyCellValue and RefreshAllCells
    /// index it directly.
    /// </summary>
    private readonly Border[,] _cells = new Border[7, 24];

    public PlanningSettingsPage()
    {
        InitializeComponent();
    }

    private void PlanningSettingsPage_Loaded(object sender, RoutedEventArgs e)
    {
        // If the main window's DataContext is not this view model type, no grid is built and _vm
        // stays null.
        if (Application.Current.MainWindow?.DataContext is not MainWindowViewModel vm)
            return;

        _vm = vm;
        DataContext = vm;
        BuildScheduleGrid();
    }

    private void BuildScheduleGrid()
    {
        if (_vm is null) return;
        // Clearing children, rows and columns first lets the grid be rebuilt from scratch each
        // time Loaded fires, instead of stacking a second copy.
        ScheduleGrid.Children.Clear();
        ScheduleGrid.RowDefinitions.Clear();
        ScheduleGrid.ColumnDefinitions.Clear();

        // Column 0 (26 px) holds hour labels and row 0 (22 px) holds day headers, so day d sits in
        // column d + 1 and hour h in row h + 1.
        ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        for (int d = 0; d < 7; d++)
            ScheduleGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(22) });
        for (int h = 0; h < 24; h++)
            ScheduleGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });

        for (int d = 0; d < 7; d++)
        {
            bool weekend = d >= 5;
            var headerBorder = new Border
            {
                Background = weekend ? WeekendHeaderBrush : WeekHeaderBrush,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(1, 0, 1, 2),
                Cursor = Cursors.Hand,
                Tag = d
            };
            var label = new TextBlock
            {
                Text = DayLabels[d],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = weekend
                    ? new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B))
                    : new SolidColorBrush(Color.FromRgb(0x27, 0xAE, 0x60))
            };
            headerBorder.Child = label;
            headerBorder.MouseLeftButtonDown += DayHeader_Click;

            Grid.SetRow(headerBorder, 0);
            Grid.SetColumn(headerBorder, d + 1);
            ScheduleGrid.Children.Add(headerBorder);
        }

        for (int h = 0; h < 24; h++)
        {
            // Only even hours are labelled (0h, 2h … 22h), giving 12 labels for 24 rows.
            if (h % 2 == 0)
            {
                var hourLabel = new TextBlock
                {
                    Text = $"{h}h",
                    FontSize = 9,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Foreground = (Brush)FindResource("TextFillColorSecondaryBrush"),
                    Margin = new Thickness(0, 0, 3, 0)
                };
                Grid.SetRow(hourLabel, h + 1);
                Grid.SetColumn(hourLabel, 0);
                ScheduleGrid.Children.Add(hourLabel);
            }

            for (int d = 0; d < 7; d++)
            {
                bool active = _vm.GetScheduleSlot(d, h);
                var cell = new Border
                {
                    Margin = new Thickness(1),
                    CornerRadius = new CornerRadius(2),
                    Background = active ? ActiveBrush : BlockedBrush,
                    Cursor = Cursors.Hand,
                    Tag = new int[] { d, h }
                };

                cell.MouseLeftButtonDown += Cell_MouseDown;
                // Two MouseEnter handlers run: one paints during a drag, the other shows the hover
                // shade only when no drag is active.
                cell.MouseEnter += Cell_MouseEnter;
                cell.MouseEnter += Cell_Hover;
                cell.MouseLeave += Cell_UnHover;

                _cells[d, h] = cell;
                Grid.SetRow(cell, h + 1);
                Grid.SetColumn(cell, d + 1);
                ScheduleGrid.Children.Add(cell);
            }
        }
    }

    private void Cell_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not int[] pos) return;
        int day = pos[0], hour = pos[1];
        // Pressing an active slot makes _dragValue false, so the drag blocks every cell it passes;
        // marking the event handled keeps the press from going further up.
        _dragValue = !_vm.GetScheduleSlot(day, hour);
        _isDragging = true;
        ApplyCellValue(day, hour, _dragValue);
        e.Handled = true;
    }

    private void Cell_MouseEnter(object sender, MouseEventArgs e)
    {
        // A button released outside the schedule container ends the drag here.
        if (e.LeftButton != MouseButtonState.Pressed) _isDragging = false;
        if (!_isDragging) return;
        if (sender is not Border b || b.Tag is not int[] pos) return;
        ApplyCellValue(pos[0], pos[1], _dragValue);
    }

    private void Cell_Hover(object sender, MouseEventArgs e)
    {
        // During a drag the freshly painted colour stays, instead of being replaced by a hover
        // shade.
        if (_isDragging) return;
        if (sender is not Border b) return;
        // Any background other than ActiveBrush, red included, becomes the red hover shade.
        b.Background = b.Background == ActiveBrush ? ActiveHoverBrush : BlockedHoverBrush;
    }

    private void Cell_UnHover(object sender, MouseEventArgs e)
    {
        if (sender is not Border b || b.Tag is not int[] pos) return;
        // The colour comes from the view model, not the previous brush, so leaving a cell always
        // undoes its hover shade.
        b.Background = _vm.GetScheduleSlot(pos[0], pos[1]) ? ActiveBrush : BlockedBrush;
    }

    private void ScheduleContainer_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // As a preview event on the container, the release is seen here before any cell can handle
        // it.
        _isDragging = false;
    }

    private void DayHeader_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Border b || b.Tag is not int day) return;
        if (_vm is null) return;

        // If all 24 hours are active the day is cleared; otherwise it is filled. For example, one
        // blocked hour on day 0 makes all of day 0 active.
        bool value = !Enumerable24().All(h => _vm.GetScheduleSlot(day, h));
        for (int h = 0; h < 24; h++)
            ApplyCellValue(day, h, value);
    }

    /// <summary>
    /// Yields 0 to 23 for the All check in DayHeader_Click.
    /// </summary>
    private static IEnumerable<int> Enumerable24()
    {
        for (int i = 0; i < 24; i++) yield return i;
    }

    private void ApplyCellValue(int day, int hour, bool value)
    {
        // The view model is updated before the cell colour, so Cell_UnHover and later reads agree
        // with what is shown.
        _vm.SetScheduleSlot(day, hour, value);
        _cells[day, hour].Background = value ? ActiveBrush : BlockedBrush;
    }

    private void BtnAllActive_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Bulk setters change the view model directly, so all cells must be repainted afterwards.
        _vm.SetAllScheduleSlots(true);
        RefreshAllCells();
    }

    private void BtnAllBlocked_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        _vm.SetAllScheduleSlots(false);
        RefreshAllCells();
    }

    private void BtnBlockWeekend_Click(object sender, RoutedEventArgs e)
    {
        if (_vm is null) return;
        // Whatever slots BlockWeekends changes are picked up by the full repaint below.
        _vm.BlockWeekends();
        RefreshAllCells();
    }

    private void RefreshAllCells()
    {
        // Repaints all 168 cells from the view model's current slot values.
        for (int d = 0; d < 7; d++)
            for (int h = 0; h < 24; h++)
                _cells[d, h].Background = _vm.GetScheduleSlot(d, h) ? ActiveBrush : BlockedBrush;
    }
}
