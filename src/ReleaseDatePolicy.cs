/*
 * Computes the date ten days after a given day, or after today.
 */
using System;

internal static class ReleaseDatePolicy
{
    internal static DateTime ForDay(DateTime day)
    {
        return day.Date.AddDays(10);
    }

    internal static DateTime Current { get { return ForDay(DateTime.Today); } }
}
