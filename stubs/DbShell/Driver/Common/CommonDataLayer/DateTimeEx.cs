// Stand-in for DbShell's DateTimeEx: a date/time read as its parts, which may not form a valid DateTime (e.g. zero dates).
using System;

namespace DbShell.Driver.Common.CommonDataLayer
{
	public struct DateTimeEx
	{
		public DateTimeEx(int year, int month, int day, int hour, int minute, int second, int millisecond)
		{
			Year = year;
			Month = month;
			Day = day;
			Hour = hour;
			Minute = minute;
			Second = second;
			Millisecond = millisecond;
		}

		public int Year { get; }
		public int Month { get; }
		public int Day { get; }
		public int Hour { get; }
		public int Minute { get; }
		public int Second { get; }
		public int Millisecond { get; }

		public bool IsValidDateTime
		{
			get
			{
				return Year >= 1 && Year <= 9999 && Month >= 1 && Month <= 12 && Day >= 1 && Day <= DateTime.DaysInMonth(Year, Month)
					&& Hour >= 0 && Hour < 24 && Minute >= 0 && Minute < 60 && Second >= 0 && Second < 60 && Millisecond >= 0 && Millisecond < 1000;
			}
		}

		public DateTime AsDateTime
		{
			get { return new DateTime(Year, Month, Day, Hour, Minute, Second, Millisecond); }
		}

		public override string ToString()
		{
			return String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", Year, Month, Day, Hour, Minute, Second)
				+ (Millisecond != 0 ? String.Format(".{0:000}", Millisecond) : "");
		}
	}
}
