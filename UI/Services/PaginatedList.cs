/*
 * One page of items as a list, plus paging data, with pages counted from 1: with count 45 and
 * pageSize 10, TotalPages is 5, page 1 has no previous page and page 5 has no next.
 */
namespace UI.Services
{
	/// <summary>
	///     <see href="https://learn.microsoft.com/en-us/aspnet/core/data/ef-rp/sort-filter-page"/>
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public class PaginatedList<T> : List<T>
	{
		public int PageIndex { get; set; }
		public int TotalPages { get; } //how many pages we have
		public int TotalCount { get; }
		public int PageIndexStart { get; } = 1;

		public PaginatedList(List<T> items, int count, int pageIndex, int pageSize)
		{
			PageIndex = pageIndex;
			TotalPages = (int)Math.Ceiling(count / (double)pageSize);
			TotalCount = count;

			this.AddRange(items);
		}

		public bool HasPreviousPage
		{
			get
			{
				return (PageIndex > 1);
			}
		}

		public bool HasNextPage
		{
			get
			{
				return (PageIndex < TotalPages);
			}
		}
	}
}
