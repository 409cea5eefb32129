/*
 * Backs a month calendar dialog that keeps a selected date and a displayed month and builds a grid
 * of 42 day cells for that month. The previous and next month commands move the displayed month
 * and rebuild the grid. Selecting a day in another month jumps to that month. Selecting a day in
 * the shown month only updates IsSelected on the existing cells. Enter and Esc map to OK and
 * Cancel, which close the dialog with true or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NeatView.Controls;
using NeatView.Misc;
using NeatView.Views;

namespace NeatView.ViewModels
{
  public class DatePickerDialogViewModel : DialogViewModel<DatePickerDialog>
  {
    private DateTime _selectedDate;
    private DateTime _displayMonth;
    private List<DayCellViewModel> _days;

    public DatePickerDialogViewModel(DateTime? initialDate = null)
    {
      // The time of day is dropped so the selected date can equal the cell dates, which are all
      // midnight values.
      _selectedDate = (initialDate ?? DateTime.Today).Date;
      // The displayed month is always stored as the first day of that month, and RebuildDays uses
      // it as the anchor of the grid.
      _displayMonth = new DateTime(_selectedDate.Year, _selectedDate.Month, 1);
      RebuildDays();
    }

    public override string Title => NeatLoc.Get("NeatView.DatePicker.Title");

    public override object Icon => FlatIcon.Get("CalendarIcon");

    /// <summary>
    /// The currently selected date.
    /// </summary>
    public DateTime SelectedDate
    {
      get => _selectedDate;
      set
      {
        // Only the date part is compared, so setting the same day with a different time raises no
        // notification.
        if (value.Date == _selectedDate) return;

        _selectedDate = value.Date;
        RaisePropertyChanged();
      }
    }

    /// <summary>
    /// Localized caption of the currently shown month, e.g. <c>"Mai 2026"</c>.
    /// </summary>
    public string MonthYearText => _displayMonth.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// The abbreviated names of the 7 week days, starting with the first day of week of the current culture.
    /// </summary>
    public List<string> WeekDayNames
    {
      get
      {
        // Example: with Monday (value 1) as first day, the indices run 1 to 6 and then 0, so
        // Sunday ends the row.
        var dtf = CultureInfo.CurrentCulture.DateTimeFormat;
        var names = new List<string>();
        for (var i = 0; i < 7; i++)
        {
          // Rotate the 7 abbreviated day names so the first column matches the user's first day of week.
          names.Add(dtf.AbbreviatedDayNames[((int) dtf.FirstDayOfWeek + i) % 7]);
        }

        return names;
      }
    }

    public List<DayCellViewModel> Days
    {
      get => _days;
      private set
      {
        _days = value;
        RaisePropertyChanged();
      }
    }

    public ICommand PreviousMonthCommand => new DelegateCommand(() => ShowMonth(_displayMonth.AddMonths(-1)));
    public ICommand NextMonthCommand => new DelegateCommand(() => ShowMonth(_displayMonth.AddMonths(1)));
    public ICommand TodayCommand => new DelegateCommand(() => SelectDay(DateTime.Today));
    public ICommand SelectDayCommand => new RelayCommand<DayCellViewModel>(cell => SelectDay(cell.Date));
    public ICommand OkCommand => new DelegateCommand(() => CloseDialog());
    public ICommand CancelCommand => new DelegateCommand(() => CloseDialog(false));
    protected override ICommand EnterCommand => OkCommand;
    protected override ICommand EscCommand => CancelCommand;

    private void SelectDay(DateTime date)
    {
      SelectedDate = date;

      // For a date outside the displayed month, the rebuilt cells take IsSelected from
      // SelectedDate, so the loop below is not needed.
      if (date.Year != _displayMonth.Year || date.Month != _displayMonth.Month)
      {
        ShowMonth(new DateTime(date.Year, date.Month, 1));
        return;
      }

      foreach (var cell in _days)
      {
        // This clears the old selection and marks the new one. A date cannot match two cells
        // because the 42 cells are consecutive days.
        cell.IsSelected = cell.Date == SelectedDate;
      }
    }

    private void ShowMonth(DateTime month)
    {
      _displayMonth = month;
      RaisePropertyChanged(() => MonthYearText);
      RebuildDays();
    }

    private void RebuildDays()
    {
      var firstOfMonth = _displayMonth;
      var firstDayOfWeek = CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek;

      // Start the grid on the configured first day of week, so leading cells belong to the previous month.
      var offset = ((int) firstOfMonth.DayOfWeek - (int) firstDayOfWeek + 7) % 7;
      // Example: a month starting on Friday (5) with Monday (1) as first day gives (5 - 1 + 7) % 7
      // = 4, so four cells from the previous month lead the grid. The +7 keeps the value
      // non-negative when the first day of week comes later in the week than the month start.
      var gridStart = firstOfMonth.AddDays(-offset);
      var today = DateTime.Today;

      // 42 cells are six weeks, which is enough for any month: at most 6 leading cells plus 31
      // days is 37.
      var days = new List<DayCellViewModel>(42);
      for (var i = 0; i < 42; i++)
      {
        var date = gridStart.AddDays(i);
        days.Add(new DayCellViewModel(date)
        {
          IsCurrentMonth = date.Month == _displayMonth.Month,
          IsToday = date == today,
          IsSelected = date == SelectedDate
        });
      }

      // Replacing the whole list raises one notification, and the view rebinds every cell.
      Days = days;
    }
  }

  /// <summary>
  /// One cell of the calendar grid. Only IsSelected raises change notifications, so IsCurrentMonth
  /// and IsToday must be set before binding, as the initializer in RebuildDays does.
  /// </summary>
  public class DayCellViewModel : ViewModelBase
  {
    private bool _isSelected;

    public DayCellViewModel(DateTime date)
    {
      Date = date;
    }

    public DateTime Date { get; }

    /// <summary>
    /// Day of month, e.g. <c>"5"</c>.
    /// </summary>
    public string Label => Date.Day.ToString(CultureInfo.CurrentCulture);

    public bool IsCurrentMonth { get; set; }
    public bool IsToday { get; set; }

    public bool IsSelected
    {
      get => _isSelected;
      set
      {
        if (value == _isSelected) return;
        _isSelected = value;
        RaisePropertyChanged();
      }
    }
  }
}
