using Microsoft.VisualBasic;
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace iCalLibrary
{
    public class iCal
    {
        public string iCalFileName = "";

        /// <summary>
        /// Visual Basic Collection, whose items are indexed from 1.
        /// </summary>
        public Collection Events;

        public void LoadiCal(string FileName)
        {
            // Remove existing events from any previously loaded
            // Calendar
            Events = new Collection();

            bool IsParsingEvent = false;            // Flag indicates whether the parser is currently going through
                                                    // the VEVENT part of the calendar
            bool IsParsingReminder = false;         // Likewise for the VALARM part of an event
            iCalEvent Event = new iCalEvent();      // Updates the Event as we traverse the file

            iCalReminder Reminder = new iCalReminder(); // Updates the Reminder as we traverse

            string CurrentLine;
            string Variable;
            string YYYYMMDDTHHMM;

            // Get the file's data to import
            using StreamReader objStreamReader = new StreamReader(FileName);

            // Keep the name of the file that was loaded
            iCalFileName = FileName;

            // Parse the iCal file line-by-line
            while (objStreamReader.EndOfStream == false)
            {
                // read in the line from the file
                CurrentLine = objStreamReader.ReadLine();
                // A line that starts with a space or tab continues the one before it
                while (objStreamReader.Peek() == ' ' || objStreamReader.Peek() == '\t')
                    CurrentLine += objStreamReader.ReadLine().Substring(1);

                // Items can come in any order so we'll select on the variable name
                Variable = CurrentLine.Split(":".ToCharArray())[0].Split(";".ToCharArray())[0];
                switch (Variable)
                {
                    case "BEGIN":
                        // Assumes the line has a ':'; "BEGIN" alone would throw
                        // IndexOutOfRangeException.
                        switch (CurrentLine.Split(":".ToCharArray())[1])
                        {
                            case "VEVENT":
                                // A fresh object per event, since each one added to Events is kept
                                // by reference.
                                Event = new iCalEvent();
                                IsParsingEvent = true;
                                break;
                            case "VALARM":
                                Reminder = new iCalReminder();
                                IsParsingReminder = true;
                                break;
                        }
                        break;

                    case "END":
                        switch (CurrentLine.Split(":".ToCharArray())[1])
                        {
                            case "VEVENT":
                                Events.Add(Event);
                                IsParsingEvent = false;
                                break;
                            // The finished reminder is attached to whichever event is current, so
                            // a VALARM block is expected inside its VEVENT; a later VALARM in the
                            // same event replaces the earlier one.
                            case "VALARM":
                                if (IsParsingEvent)
                                    Event.Reminder = Reminder;
                                IsParsingReminder = false;
                                // Cleared so the reminder just attached is not reused;
                                // BEGIN:VALARM makes a fresh one.
                                Reminder = null;
                                break;
                        }
                        break;

                    case "UID":
                        if (IsParsingEvent)
                            Event.UID = CurrentLine.Split(":".ToCharArray(), 2)[1];
                        break;

                    case "RRULE":
                        if (IsParsingEvent == false)
                            break;
                        Event.IsRecurring = true;

                        string[] argsRRULE = CurrentLine.Split(":".ToCharArray())[1].Split(";".ToCharArray());
                        for (int x = 0; x < argsRRULE.Length; x++)
                        {
                            var arg = argsRRULE[x];
                            var key = arg.Split("=".ToCharArray())[0];
                            // Every part of the rule must contain '='; a part without one makes
                            // the index [1] throw.
                            var val = arg.Split("=".ToCharArray())[1];
                            switch (key)
                            {
                                case "FREQ":
                                    Event.Recurrence.Frequency = val;
                                    break;
                                case "INTERVAL":
                                    // Convert.ToInt32 throws FormatException on non-numeric text,
                                    // which ends the whole load.
                                    Event.Recurrence.Interval = Convert.ToInt32(val);
                                    break;
                                case "COUNT":
                                    Event.Recurrence.Count = Convert.ToInt32(val);
                                    break;
                                case "BYDAY":
                                    Event.Recurrence.ByDay = val;
                                    break;
                                case "UNTIL":
                                    // Only the first 13 characters are read, so seconds are
                                    // dropped; a date-only value reads as that date at 00:00.
                                    YYYYMMDDTHHMM = (val + "T0000").Substring(0, 13);
                                    Event.Recurrence.Until = new DateTime(
                                        Convert.ToInt32(YYYYMMDDTHHMM.Substring(0, 4)),
                                        Convert.ToInt32(YYYYMMDDTHHMM.Substring(4, 2)),
                                        Convert.ToInt32(YYYYMMDDTHHMM.Substring(6, 2)),
                                        Convert.ToInt32(YYYYMMDDTHHMM.Substring(9, 2)),
                                        Convert.ToInt32(YYYYMMDDTHHMM.Substring(11, 2)), 0);
                                    Event.Recurrence.Until = ToLocalTime(Event.Recurrence.Until, val);
                                    break;
                                case "BYMONTHDAY":
                                    Event.Recurrence.ByMonthDay = Convert.ToInt32(val);
                                    break;
                                case "BYMONTH":
                                    Event.Recurrence.ByMonth = Convert.ToInt32(val);
                                    break;
                            }
                        }
                        break;
                    case "SUMMARY":
                        if (IsParsingEvent)
                            Event.Subject = CurrentLine.Split(":".ToCharArray(), 2)[1];
                        break;

                    case "DESCRIPTION":
                        if (IsParsingReminder)
                            Reminder.Description = CurrentLine.Split(":".ToCharArray(), 2)[1];
                        else if (IsParsingEvent)
                            Event.Body = CurrentLine.Split(":".ToCharArray(), 2)[1];
                        break;

                    case "ACTION":
                        if (IsParsingReminder)
                            Reminder.Display = CurrentLine.Split(":".ToCharArray())[1] == "DISPLAY";
                        break;

                    case "TRIGGER":
                        // A duration such as "-PT15M" or "-P1W"; an absolute date-time trigger is
                        // not read.
                        if (IsParsingReminder && CurrentLine.Contains("VALUE=DATE-TIME") == false)
                        {
                            string Duration = CurrentLine.Split(":".ToCharArray())[1].TrimStart('+');
                            Reminder.Trigger = Duration.EndsWith("W")
                                ? XmlConvert.ToTimeSpan(Duration.Replace("W", "D")) * 7
                                : XmlConvert.ToTimeSpan(Duration);
                        }
                        break;

                    case "LOCATION":
                        if (IsParsingEvent)
                            Event.Location = CurrentLine.Split(":".ToCharArray(), 2)[1];
                        break;

                    case "DTSTART":
                        if (IsParsingEvent)
                        {
                            // Expects "yyyyMMddTHHmm" at the start of the value; with
                            // "20240315T0930", characters 0-3 give year 2024, 4-5 month 03, 6-7
                            // day 15, index 8 is the 'T', 9-10 hour 09 and 11-12 minute 30.
                            // Seconds are always set to 0, and a date-only value of 8 characters
                            // reads as that date at 00:00 and makes the event all-day. A UTC or
                            // TZID time is then converted to local time.
                            Event.IsAllDay = CurrentLine.Split(":".ToCharArray())[1].Length == 8;
                            YYYYMMDDTHHMM = (CurrentLine.Split(":".ToCharArray())[1] + "T0000").Substring(0, 13);
                            Event.Start = new DateTime(
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(0, 4)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(4, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(6, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(9, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(11, 2)), 0);
                            Event.Start = ToLocalTime(Event.Start, CurrentLine);
                        }
                        break;

                    case "DTEND":
                        if (IsParsingEvent)
                        {
                            YYYYMMDDTHHMM = (CurrentLine.Split(":".ToCharArray())[1] + "T0000").Substring(0, 13);
                            Event.End = new DateTime(
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(0, 4)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(4, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(6, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(9, 2)),
                                Convert.ToInt32(YYYYMMDDTHHMM.Substring(11, 2)), 0);
                            Event.End = ToLocalTime(Event.End, CurrentLine);
                        }
                        break;
                }
            }

            objStreamReader.Close();
        }

        // A time whose value ends in 'Z' is UTC and one with a TZID parameter is in that zone; either
        // is converted to local time. Any other, or one in a zone not known here or skipped there by
        // a clock change, stays as written.
        static DateTime ToLocalTime(DateTime Time, string Line)
        {
            if (Line.EndsWith("Z"))
                return DateTime.SpecifyKind(Time, DateTimeKind.Utc).ToLocalTime();
            int At = Line.IndexOf(";TZID=");
            if (At >= 0 && TimeZoneInfo.TryFindSystemTimeZoneById(Line.Substring(At + 6).Split(";:".ToCharArray())[0], out TimeZoneInfo Zone)
                && Zone.IsInvalidTime(Time) == false)
                return TimeZoneInfo.ConvertTime(Time, Zone, TimeZoneInfo.Local);
            return Time;
        }

        public class iCalEvent
        {
            public DateTime Start;
            public DateTime End;
            public string Location;
            public string Body;
            public string Subject;
            public bool IsAllDay;
            public string UID;
            public bool IsRecurring;

            public iCalReminder Reminder;
            public iCalRecurrence Recurrence = new iCalRecurrence();
        }

        public class iCalReminder
        {
            public TimeSpan Trigger;
            public bool Display;

            public string Description;
        }

        public class iCalRecurrence
        {
            public string Frequency = "";
            public int Interval = -1;
            public int Count = -1;
            public string ByDay = "";
            public DateTime Until = new DateTime();
            public int ByMonthDay = -1;
            public int ByMonth = -1;
        }
    }
}
