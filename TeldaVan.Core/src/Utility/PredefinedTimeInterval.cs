/*
 * Named relative intervals: current, previous or next day, week, month, year.
 */
namespace TeldaVan.Core.Utility
{
	public enum PredefinedTimeInterval
	{
		Today,
		Yesterday,
		Tomorrow,
		ThisWeek,
		LastWeek,
		NextWeek,
		ThisMonth,
		LastMonth,
		NextMonth,
		ThisYear,
		LastYear,
		NextYear
	}
}
