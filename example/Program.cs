using System;
using iCalLibrary;

// Loads the .ics file given as the argument and prints one line for each of its events.
iCal Calendar = new iCal();
Calendar.LoadiCal(args[0]);

foreach (iCal.iCalEvent Event in Calendar.Events)
{
    string Line = $"{Event.UID} | {Event.Subject} | {Event.Start} - {Event.End} | {Event.Location} | {Event.Body} | all-day: {Event.IsAllDay}";
    if (Event.IsRecurring)
    {
        iCal.iCalRecurrence r = Event.Recurrence;
        Line += $" | repeats {r.Frequency}, interval {r.Interval}, count {r.Count}, by day {r.ByDay}, until {r.Until}, by month day {r.ByMonthDay}, by month {r.ByMonth}";
    }
    if (Event.Reminder != null)
        Line += $" | reminder {Event.Reminder.Trigger}, display: {Event.Reminder.Display}, {Event.Reminder.Description}";
    Console.WriteLine(Line);
}
