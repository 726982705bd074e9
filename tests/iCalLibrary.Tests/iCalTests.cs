/*
 * Tests for the iCal loader, run only through LoadiCal on real temporary files. Each test writes
 * calendar lines, loads them, and checks the fields of the events it gets back. Events are read
 * from cal.Events by one-based position and cast to iCal.iCalEvent. The cases cover event order,
 * replacement on reload, time zones, recurrence, alarms and folded lines. They also check that
 * rules and alarms inside other components stay with those components.
 */
using System;
using System.IO;
using Xunit;

namespace iCalLibrary.Tests
{
    public class iCalTests
    {
        // Writes the lines to a temporary .ics file and loads it as a user would.
        static iCal Load(params string[] lines)
        {
            // GetTempFileName creates an empty file, and WriteAllLines overwrites it. The file is
            // deleted right after LoadiCal, so the loader must have read every event into memory
            // before the call returns.
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            var cal = new iCal();
            cal.LoadiCal(path);
            File.Delete(path);
            return cal;
        }

        /// <summary>
        /// Checks for exactly one event before returning it, so a stray or missing event fails here
        /// rather than later as a wrong field.
        /// </summary>
        static iCal.iCalEvent Only(iCal cal)
        {
            Assert.Equal(1, cal.Events.Count);
            return (iCal.iCalEvent)cal.Events[1];
        }

        [Fact]
        public void LoadsEventsInFileOrderAndReplacesThemOnNextLoad()
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, new[] {
                "BEGIN:VCALENDAR", "BEGIN:VEVENT", "UID:a@x", "SUMMARY:Standup", "DESCRIPTION:Daily",
                "LOCATION:Room 1", "DTSTART;TZID=Europe/Berlin:20240315T093000", "DTEND:20240315T094500Z",
                "END:VEVENT", "BEGIN:VEVENT", "UID:b@x", "DTSTART:20240316T100000", "END:VEVENT", "END:VCALENDAR" });
            var cal = new iCal();
            cal.LoadiCal(path);

            Assert.Equal(path, cal.iCalFileName);
            Assert.Equal(2, cal.Events.Count);
            var first = (iCal.iCalEvent)cal.Events[1];
            Assert.Equal("a@x", first.UID);
            Assert.Equal("Standup", first.Subject);
            Assert.Equal("Daily", first.Body);
            Assert.Equal("Room 1", first.Location);
            // TZID and UTC times come back as local time at the same instant.
            Assert.Equal(new DateTime(2024, 3, 15, 8, 30, 0), first.Start.ToUniversalTime());
            Assert.Equal(new DateTime(2024, 3, 15, 9, 45, 0), first.End.ToUniversalTime());
            Assert.Equal(DateTimeKind.Local, first.End.Kind);
            Assert.False(first.IsAllDay);
            Assert.Equal("b@x", ((iCal.iCalEvent)cal.Events[2]).UID);

            // The second file has no VCALENDAR wrapper, but its VEVENT is still read. Only then
            // proves that the two earlier events were dropped, not kept alongside it.
            File.WriteAllLines(path, new[] { "BEGIN:VEVENT", "UID:c@x", "END:VEVENT" });
            cal.LoadiCal(path);
            File.Delete(path);
            Assert.Equal("c@x", Only(cal).UID);
        }

        [Fact]
        public void ReadsRecurrenceOnlyFromAnRRuleInsideAnEvent()
        {
            // The RRULE under the VTIMEZONE's STANDARD block comes after the last event has ended.
            // It must not be attached to that event.
            var cal = Load("BEGIN:VEVENT", "UID:r",
                "RRULE:FREQ=MONTHLY;INTERVAL=2;COUNT=5;BYDAY=MO,WE;UNTIL=20241231T235900Z;BYMONTHDAY=15;BYMONTH=6",
                "END:VEVENT",
                "BEGIN:VEVENT", "UID:plain", "END:VEVENT",
                "BEGIN:VTIMEZONE", "BEGIN:STANDARD", "RRULE:FREQ=YEARLY;BYMONTH=10", "END:STANDARD", "END:VTIMEZONE");
            var r = ((iCal.iCalEvent)cal.Events[1]);
            Assert.True(r.IsRecurring);
            Assert.Equal("MONTHLY", r.Recurrence.Frequency);
            Assert.Equal(2, r.Recurrence.Interval);
            Assert.Equal(5, r.Recurrence.Count);
            Assert.Equal("MO,WE", r.Recurrence.ByDay);
            Assert.Equal(new DateTime(2024, 12, 31, 23, 59, 0), r.Recurrence.Until.ToUniversalTime());
            Assert.Equal(DateTimeKind.Local, r.Recurrence.Until.Kind);
            Assert.Equal(15, r.Recurrence.ByMonthDay);
            Assert.Equal(6, r.Recurrence.ByMonth);

            // The last event stays as it was despite the VTIMEZONE's rule after it.
            var plain = ((iCal.iCalEvent)cal.Events[2]);
            Assert.False(plain.IsRecurring);
            // Rule fields that were never set keep their defaults, which is -1 for the numeric
            // ones.
            Assert.Equal("", plain.Recurrence.Frequency);
            Assert.Equal(-1, plain.Recurrence.Interval);
            Assert.Equal(-1, plain.Recurrence.ByMonth);
        }

        [Fact]
        public void ReadsTheReminderOfItsOwnEventOnly()
        {
            // The VALARM has its own DESCRIPTION, but the event Body must keep the event's text.
            // The VTODO's alarm must not reach event b.
            var cal = Load("BEGIN:VEVENT", "UID:a", "DESCRIPTION:Event body",
                "BEGIN:VALARM", "ACTION:DISPLAY", "DESCRIPTION:Wake up", "TRIGGER:-PT15M", "END:VALARM",
                "END:VEVENT",
                "BEGIN:VEVENT", "UID:b", "END:VEVENT",
                "BEGIN:VTODO", "BEGIN:VALARM", "ACTION:DISPLAY", "TRIGGER:-PT5M", "END:VALARM", "END:VTODO");
            var a = (iCal.iCalEvent)cal.Events[1];
            Assert.Equal("Event body", a.Body);
            Assert.True(a.Reminder.Display);
            Assert.Equal("Wake up", a.Reminder.Description);
            Assert.Equal(TimeSpan.FromMinutes(-15), a.Reminder.Trigger);
            Assert.Null(((iCal.iCalEvent)cal.Events[2]).Reminder);
        }

        [Theory]
        [InlineData("TRIGGER:-P1W", -7 * 24 * 60)]
        [InlineData("TRIGGER;RELATED=END:+PT5M", 5)]
        [InlineData("TRIGGER;VALUE=DATE-TIME:20240315T090000Z", 0)]
        public void ReadsTriggerDurationsAndSkipsAbsoluteTriggers(string trigger, int minutes)
        {
            var ev = Only(Load("BEGIN:VEVENT", "BEGIN:VALARM", "ACTION:AUDIO", trigger, "END:VALARM", "END:VEVENT"));
            Assert.Equal(TimeSpan.FromMinutes(minutes), ev.Reminder.Trigger);
            Assert.False(ev.Reminder.Display);
        }

        [Fact]
        public void ReadsDateOnlyValuesAsAllDay()
        {
            // Date-only values carry no zone, so they are compared directly as midnight values
            // without ToUniversalTime. The date-only UNTIL in the rule is read the same way.
            var ev = Only(Load("BEGIN:VEVENT", "DTSTART;VALUE=DATE:20240315", "DTEND;VALUE=DATE:20240316",
                "RRULE:FREQ=DAILY;UNTIL=20240320", "END:VEVENT"));
            Assert.True(ev.IsAllDay);
            Assert.Equal(new DateTime(2024, 3, 15), ev.Start);
            Assert.Equal(new DateTime(2024, 3, 16), ev.End);
            Assert.Equal(new DateTime(2024, 3, 20), ev.Recurrence.Until);
        }

        [Fact]
        public void KeepsAllTextAfterTheFirstColon()
        {
            // A line that starts with a space continues the line before it. The space is removed,
            // so "Bud" and " get" join to give "Budget". Every value keeps all text after its
            // first colon, as the UID and LOCATION show.
            var ev = Only(Load("BEGIN:VEVENT", "UID:urn:uuid:1", "SUMMARY:Review: Q3 plan",
                "DESCRIPTION:Agenda: 1. Bud", " get", "LOCATION:https://meet.example.com/x", "END:VEVENT"));
            Assert.Equal("urn:uuid:1", ev.UID);
            Assert.Equal("Review: Q3 plan", ev.Subject);
            Assert.Equal("Agenda: 1. Budget", ev.Body);
            Assert.Equal("https://meet.example.com/x", ev.Location);
        }
    }
}
