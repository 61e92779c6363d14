/*
 * Holds one logged message run for display: source and response text, status, start and completion
 * times, captured variables and per-activity entries keyed by Guid. The computed string properties
 * turn the raw dates and status into display text and tooltips. DateTime.MinValue stands for "not
 * set" throughout, so a default-constructed item shows placeholders instead of a year-one date.
 */
using DravaZo.Functions;
using DravaZo.MessageLog;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DravaZo.MessageLog
{
    [JsonObject]
    [Serializable]
    public class LogItem : ILogItem
    {
        public string SourceMessage { get; set; }

        public string ResponseMessage { get; set; }

        public Guid Id { get; set; }

        public LogItemStatus Status { get; set; }

        public string StatusText
        {
            // Returns null if Status holds a number that no LogItemStatus member has.
            get { return Enum.GetName(typeof(LogItemStatus), Status); }
        }

        public DateTime StartDate { get; set; }

        public string StartDateString
        {
            get
            {
                if (StartDate == DateTime.MinValue)
                {
                    return "---- -- --";
                }
                // Anything after midnight today shows only the time; earlier dates use the
                // culture's short date and time.
                if (StartDate > DateTime.Today)
                {
                    return String.Format("{0:HH:mm:ss}", StartDate);
                }
                return String.Format("{0:g}", StartDate);
            }
        }

        public string StartDateTooltip
        {
            get
            {
                if (StartDate == DateTime.MinValue)
                {
                    return "Even I don't know when this was sent :(";
                }
                return "Started processing message " + Helpers.GetTimeAgo(StartDate);
            }
        }

        public DateTime CompletedDate { get; set; }

        public string CompletedDateString
        {
            get
            {
                if (CompletedDate == DateTime.MinValue)
                {
                    return "---- -- --";
                }
                if (CompletedDate > DateTime.Today)
                {
                    return String.Format("{0:HH:mm:ss}", CompletedDate);
                }
                return String.Format("{0:g}", CompletedDate);
            }
        }

        public string CompletedDateTooltip
        {
            get
            {
                if (CompletedDate == DateTime.MinValue)
                {
                    return "Not completed yet.  Try clicking refresh to see if it's completed now.";
                }
                return "Completed processing message " + Helpers.GetTimeAgo(CompletedDate);
            }
        }

        public string Duration
        {
            get
            {
                // An unfinished item shows an empty duration.
                if (CompletedDate == DateTime.MinValue)
                {
                    return "";
                }
                // The fraction is truncated, so a start of 10:00:00.000 and a completion of
                // 10:00:01.2509 give "1250ms".
                return String.Format("{0:g}ms", (long)(CompletedDate - StartDate).TotalMilliseconds);
            }
        }

        /// <summary>
        /// The constructor leaves this null, so readers must check it.
        /// </summary>
        public List<Variable> Variables { get; set; }

        public Dictionary<Guid, ActivityLogItem> Activities { get; set; }

        public string ErrorMessage { get; set; }
        public LogItem()
        {
            // Activities starts empty, so callers can add entries without checking for null.
            Activities = new Dictionary<Guid, ActivityLogItem>();
        }

        public int Instance { get; set; }
    }
}
