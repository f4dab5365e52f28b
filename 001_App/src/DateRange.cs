/*
 * Holds an immutable pair of start and end times, set once by the constructor and read back
 * through the two getters.
 */
using System;

public struct DateRange
{
    private readonly DateTime start;

    private readonly DateTime end;

    public DateRange(DateTime start, DateTime end)
    {
        this.start = start;
        this.end = end;
    }

    public DateTime GetStartTime()
    {
        return start;
    }

    public DateTime GetEndTime()
    {
        return end;
    }
}
