/*
 * Keeps a user-built subset of records and shows it ten at a time. LoadRecords finds the chosen
 * number in AllRecords through the overridable MatchesSelectedNumber, adds that record to
 * SelectedRecords once and re-sorts by GetItemNumber. UpdatePagination then recomputes TotalPages,
 * clamps CurrentPage and calls UpdatePagedRecords, which rebuilds FilteredRecords for the current
 * page. The page commands move CurrentPage and rebuild the page directly. Subclasses must override
 * both hooks, because the base versions return 0 and false, so no record ever matches or gets
 * added.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalneVel.Library.Models.Event;
using System.Collections.ObjectModel;

namespace DalneVel.ViewModels.Base
{
    public partial class BasePaginationViewModel<T> : ObservableObject
    {
        [ObservableProperty]
        public partial ObservableCollection<T> AllRecords { get; set; } = new ObservableCollection<T>();

        [ObservableProperty]
        public partial ObservableCollection<T> SelectedRecords { get; set; } = new ObservableCollection<T>();

        [ObservableProperty]
        public partial ObservableCollection<T> FilteredRecords { get; set; } = new ObservableCollection<T>();

        [ObservableProperty]
        public partial int CurrentPage { get; set; } = 1;

        [ObservableProperty]
        public partial int TotalPages { get; set; } = 1;

        [ObservableProperty]
        public partial int? SelectedRecordNumber { get; set; }

        /// <summary>
        /// Not generated by the toolkit, so the change hook below must raise its notification;
        /// shows the placeholder while no number is chosen.
        /// </summary>
        public string SelectedRecordDisplay =>
            SelectedRecordNumber.HasValue ? SelectedRecordNumber.ToString() : "Select record";

        [ObservableProperty]
        public partial bool IsDropdownVisible { get; set; }

        [ObservableProperty]
        public partial bool IsNoSelectionVisible { get; set; } = true;

        [ObservableProperty]
        public partial ObservableCollection<int> RecordCountOptions { get; set; } = new ObservableCollection<int>();

        partial void OnSelectedRecordNumberChanged(int? value)
        {
            OnPropertyChanged(nameof(SelectedRecordDisplay));
        }

        [RelayCommand]
        public void LoadRecords()
        {
            if (!SelectedRecordNumber.HasValue)
            {
                IsNoSelectionVisible = true;
                return;
            }

            // The duplicate check uses the same matcher, so each number enters SelectedRecords at
            // most once.
            var recordToAdd = AllRecords.FirstOrDefault(x => MatchesSelectedNumber(x, SelectedRecordNumber.Value));
            if (recordToAdd != null && !SelectedRecords.Any(r => MatchesSelectedNumber(r, SelectedRecordNumber.Value)))
            {
                SelectedRecords.Add(recordToAdd);

                // Sorting into a list and re-adding keeps the same collection instance, so
                // bindings to SelectedRecords stay attached; OrderBy is stable, so equal numbers
                // keep insertion order.
                var sorted = SelectedRecords.OrderBy(x => GetItemNumber(x)).ToList();
                SelectedRecords.Clear();
                foreach (var item in sorted)
                {
                    SelectedRecords.Add(item);
                }

                IsNoSelectionVisible = false;
            }
            else
            {
                // Reached when nothing was added, either because no record matched or because it
                // was already selected.
                if (SelectedRecords.Count > 0)
                {
                    IsNoSelectionVisible = false;
                }
                else
                {
                    IsNoSelectionVisible = true;
                }
            }

            UpdatePagination();
        }

        protected virtual void UpdatePagination()
        {
            // Page size is fixed at ten: 23 records give ceiling(2.3) = 3 pages, and 0 records
            // give 0 pages.
            TotalPages = (int)Math.Ceiling((double)SelectedRecords.Count / 10);

            if (CurrentPage > TotalPages)
                CurrentPage = TotalPages;

            // Runs after the upper clamp, so with zero pages CurrentPage ends at 1 rather than 0.
            if (CurrentPage <= 0)
                CurrentPage = 1;

            OnPropertyChanged(nameof(PaginationButtonStates));
            UpdatePagedRecords();
        }

        protected virtual void UpdatePagedRecords()
        {
            var pagedRecords = SelectedRecords
                .Skip((CurrentPage - 1) * 10)
                .Take(10)
                .ToList();

            // Replaces the collection instead of editing it, so the generated setter raises the
            // change for FilteredRecords.
            FilteredRecords = new ObservableCollection<T>(pagedRecords);
            OnPropertyChanged(nameof(FilteredCount));
            OnPropertyChanged(nameof(PaginationButtonStates));
        }

        [RelayCommand]
        private void GoToNextPage()
        {
            if (CurrentPage < TotalPages)
            {
                CurrentPage++;
                UpdatePagedRecords();
            }
        }

        [RelayCommand]
        private void GoToPreviousPage()
        {
            if (CurrentPage > 1)
            {
                CurrentPage--;
                UpdatePagedRecords();
            }
        }

        [RelayCommand]
        private void GoToPage(int pageNumber)
        {
            // Page numbers outside 1 to TotalPages are ignored without any change.
            if (pageNumber >= 1 && pageNumber <= TotalPages)
            {
                CurrentPage = pageNumber;
                UpdatePagedRecords();
            }
        }

        [RelayCommand]
        private void ToggleDropdown()
        {
            IsDropdownVisible = !IsDropdownVisible;
        }

        protected void LoadRecordCountOptions(int maxCount)
        {
            RecordCountOptions.Clear();
            // Fills 1 to maxCount; a maxCount of zero or less leaves the list empty.
            for (int i = 1; i <= maxCount; i++)
            {
                RecordCountOptions.Add(i);
            }
            OnPropertyChanged(nameof(RecordCountOptions));
        }

        public virtual int FilteredCount => FilteredRecords?.Count ?? 0;

        public virtual List<PageButtonModel> PaginationButtonStates
        {
            get
            {
                var buttons = new List<PageButtonModel>();
                int totalButtons = 5;

                for (int idx = 1; idx <= totalButtons; idx++)
                {
                    // There are always five buttons, and button n is enabled once at least
                    // (n-1)*10+1 records are selected: 23 records enable buttons 1 to 3. Records
                    // past the fiftieth have no button.
                    bool isEnabled = SelectedRecords.Count >= (idx - 1) * 10 + 1;

                    buttons.Add(new PageButtonModel
                    {
                        PageNumber = idx,
                        IsEnabled = isEnabled
                    });
                }

                return buttons;
            }
        }

        /// <summary>
        /// Default gives every item 0, so sorting leaves the selection in insertion order.
        /// </summary>
        protected virtual int GetItemNumber(T item)
        {
            return 0;
        }

        protected virtual bool MatchesSelectedNumber(T item, int selectedNumber)
        {
            return false;
        }
    }
}
