/*
 * Describes a pager over a paged list: commands to go to the first, previous, next or last page,
 * the page index and size, totals, selectable page numbers and an event for page changes.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace UI.Services
{
    public interface IPaginationManager
    {
        public ICommand BackCommand { get; }
        public ICommand EndCommand { get; }
        public ICommand StartCommand { get; }
        public ICommand NextCommand { get; }

        public bool IsPaginationNeeded { get; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; }
        public int TotalCount { get; }
        public IEnumerable<int> PagesSelection { get; }
        public event EventHandler PageChanged;
    }
    /// <summary>
    /// Adds the typed paginated list that the pager works on.
    /// </summary>
    public interface IPaginationManager<T> : IPaginationManager
    {
        PaginatedList<T> PaginatedList { get; set; }
    }
}
