/*
 * Tests message filters as the engine runs them. A directory-scan receiver of XML messages names
 * one filter host through its Filters id, and EngineRun installs both, so ProcessFilters and
 * ProcessTransformers can find them by that id. The first tests check three things: a failed
 * condition marks the activity and the instance as filtered, the host's transformers run before
 * its conditions, and a comparer not allowed in a workflow is reported as an error. The rest call
 * MessageFilter.EvaluateConditions directly for string and date comparers and for how And, Or and
 * groups combine. xUnit builds a new instance for each test, so each test gets its own settings.
 */
using System;
using System.Collections.Generic;
using DravaZo.Functions;
using DravaZo.Functions.Settings;
using DravaZo.Functions.Settings.Filters;
using DravaZo.Functions.Settings.Receivers;
using DravaZo.MessageFilters;
using Xunit;

namespace DravaZo.Tests
{
    using FunctionSettings = DravaZo.Functions.FunctionSettings;

    public class FilterTests : IDisposable
    {
        private readonly DirectoryScanReceiverSetting receiver = new DirectoryScanReceiverSetting { Name = "Scan", MessageType = MessageTypes.XML };
        private readonly FilterHostSetting filter = new FilterHostSetting { Name = "Only F" };
        private readonly EngineRun run;

        public FilterTests()
        {
            Assert.NotNull(TestEnvironment.ProgramDataPath);
            var settings = new FunctionSettings { ApplicationName = "FilterTests" };
            settings.ReceiverSettings.Add(receiver);
            settings.FilterSettings.Add(filter);
            // The receiver refers to its filter host by id, and the tests pass that same id to
            // ProcessFilters and ProcessTransformers.
            receiver.Filters = filter.Id;
            // EngineRun is created only after the settings hold both the receiver and the filter
            // host.
            run = new EngineRun(settings);
        }

        public void Dispose()
        {
            // run is typed EngineRun, so its hiding Dispose is the one called and the earlier
            // settings are restored.
            run.Dispose();
        }

        /// <summary>
        /// Builds a condition that reads Path from the receiver's inbound XML message, the first
        /// activity that EngineRun.Receive added.
        /// </summary>
        private StringMessageFilter FromMessage(string path, StringMessageFilterComparers comparer, string value) =>
            new StringMessageFilter { Path = path, FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound, FromType = MessageTypes.XML, Comparer = comparer, Value = value };

        /// <summary>
        /// Evaluates the conditions on their own, without a filter host, and returns whether they
        /// hold together.
        /// </summary>
        private bool Holds(WorkflowInstance workflowInstance, params MessageFilter[] filters) => MessageFilter.EvaluateConditions(workflowInstance, new List<MessageFilter>(filters));

        [Fact]
        public void TheFilterStopsMessagesWhoseConditionsDoNotHold()
        {
            // The comparison ignores case by default, so F in the message meets the value f.
            filter.Filters = new List<MessageFilter> { FromMessage("Patient/Sex", StringMessageFilterComparers.Equals, "f") };

            var female = run.Receive(receiver, "<Patient><Sex>F</Sex></Patient>");
            // ProcessFilters returns true for both messages because the filters ran without error;
            // a stopped message shows only in the Filtered flags.
            Assert.True(run.ProcessFilters(receiver.Filters, female));
            Assert.False(female.CurrentActivityInstance.Filtered);
            Assert.False(female.Filtered);

            var male = run.Receive(receiver, "<Patient><Sex>M</Sex></Patient>");
            Assert.True(run.ProcessFilters(receiver.Filters, male));
            Assert.True(male.CurrentActivityInstance.Filtered);
            Assert.True(male.Filtered);
        }

        [Fact]
        public void TheFiltersTransformersRunFirstAsTheReceiverRunsThem()
        {
            // The transformer stores the lower-cased Sex in a variable, and the case-sensitive
            // condition reads it through ${Sex}; the F in the message would not equal f, so the
            // condition can hold only if the transformer ran first.
            filter.Transformers.Add(new CreateVariableTransformerAction { VariableName = "Sex", FromPath = "Patient/Sex", FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound, FromType = MessageTypes.XML, TextFormat = TextFormats.LowerCase });
            filter.Filters = new List<MessageFilter> { new StringMessageFilter { Path = "${Sex}", Comparer = StringMessageFilterComparers.Equals, Value = "f", CaseSensitive = true } };

            var workflowInstance = run.Receive(receiver, "<Patient><Sex>F</Sex></Patient>");
            Assert.True(run.ProcessTransformers(receiver.Filters, workflowInstance), workflowInstance.ErrorMessage);
            Assert.True(run.ProcessFilters(receiver.Filters, workflowInstance));
            Assert.False(workflowInstance.CurrentActivityInstance.Filtered);
        }

        [Fact]
        public void AFilterThatFailsIsAnErrorNotAFilteredMessage()
        {
            filter.Filters = new List<MessageFilter> { FromMessage("Patient/Sex", StringMessageFilterComparers.InDataTable, null) };
            var workflowInstance = run.Receive(receiver, "<Patient><Sex>F</Sex></Patient>");

            // A refused comparer makes ProcessFilters return false and leaves the activity
            // unfiltered, and its text, with the Filter Error prefix, becomes the instance's error
            // message.
            Assert.False(run.ProcessFilters(receiver.Filters, workflowInstance));
            Assert.False(workflowInstance.CurrentActivityInstance.Filtered);
            Assert.Equal("Filter Error:  Sorry, filters checking if the value is in a datatable are not allowed in a workflow.", workflowInstance.ErrorMessage);
        }

        [Fact]
        public void StringComparers()
        {
            var workflowInstance = run.Receive(receiver, "<Patient><Name>Ann Bo</Name><Empty/></Patient>");
            StringMessageFilter Name(StringMessageFilterComparers comparer, string value = null, bool not = false)
            {
                var nameFilter = FromMessage("Patient/Name", comparer, value);
                nameFilter.Not = not;
                return nameFilter;
            }

            // Comparisons ignore case unless CaseSensitive is set, so ann bo equals Ann Bo here
            // and fails once case counts.
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.Equals, "ann bo")));
            var caseSensitive = Name(StringMessageFilterComparers.Equals, "ann bo");
            caseSensitive.CaseSensitive = true;
            Assert.False(Holds(workflowInstance, caseSensitive));
            // Ignoring case, N B is found in the middle of Ann Bo.
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.Contains, "N B")));
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.StartsWith, "ann")));
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.EndsWith, "bo")));
            // Ann Bo is six characters long, so a length greater than 5 holds and a length less
            // than 6 does not.
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.LengthGreaterThan, "5")));
            Assert.False(Holds(workflowInstance, Name(StringMessageFilterComparers.LengthLessThan, "6")));
            // The list is split on commas and the whole value must equal one item.
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.InList, "Cy,Ann Bo")));
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.IsTitleCase)));
            // Not inverts the result: the name is not all upper case.
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.IsUpperCase, not: true)));
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.InMessage)));
            Assert.True(Holds(workflowInstance, Name(StringMessageFilterComparers.Empty, not: true)));
            // An element with no content counts as empty.
            Assert.True(Holds(workflowInstance, FromMessage("Patient/Empty", StringMessageFilterComparers.Empty, null)));
        }

        [Fact]
        public void DateComparers()
        {
            // The birth date is a leap day written as yyyyMMdd, and soon cannot be read as a date.
            var workflowInstance = run.Receive(receiver, "<Patient><Born>19800229</Born><Died>soon</Died></Patient>");
            DateMessageFilter Date(string path, DateMessageFilterComparers comparer, DateTime date) => new DateMessageFilter { Path = path, FromSetting = receiver.Id, FromDirection = MessageSourceDirection.inbound, Comparer = comparer, DateValue = date };
            DateMessageFilter Born(DateMessageFilterComparers comparer, DateTime date) => Date("Patient/Born", comparer, date);

            Assert.True(Holds(workflowInstance, Born(DateMessageFilterComparers.Equals, new DateTime(1980, 2, 29))));
            Assert.True(Holds(workflowInstance, Born(DateMessageFilterComparers.GreaterThan, new DateTime(1980, 2, 28))));
            Assert.False(Holds(workflowInstance, Born(DateMessageFilterComparers.LessThan, new DateTime(1980, 2, 28))));
            Assert.True(Holds(workflowInstance, Born(DateMessageFilterComparers.GreaterThanOrEqualTo, new DateTime(1980, 2, 29))));
            Assert.True(Holds(workflowInstance, Born(DateMessageFilterComparers.LessThanOrEqualTo, new DateTime(1980, 2, 29))));
            // InvalidDate holds only for the value that fails to parse.
            Assert.False(Holds(workflowInstance, Born(DateMessageFilterComparers.InvalidDate, DateTime.MinValue)));
            Assert.True(Holds(workflowInstance, Date("Patient/Died", DateMessageFilterComparers.InvalidDate, DateTime.MinValue)));
        }

        [Fact]
        public void AndOrGroups()
        {
            var workflowInstance = run.Receive(receiver, "<Patient/>");
            // The path has no source setting, so its own text, yes or no, is compared with yes:
            // Is(true) holds and Is(false) does not.
            MessageFilter Is(bool value, Conjunctions conjunction = Conjunctions.And) => new StringMessageFilter { Path = value ? "yes" : "no", Comparer = StringMessageFilterComparers.Equals, Value = "yes", Conjunction = conjunction };
            MessageFilter Group(Conjunctions conjunction) => new FilterGroup { Conjunction = conjunction };

            // With no groups, T and F is false, while F or T is true.
            Assert.False(Holds(workflowInstance, Is(true), Is(false)));
            Assert.True(Holds(workflowInstance, Is(false), Is(true, Conjunctions.Or)));
            Assert.True(Holds(workflowInstance, Is(true), Is(false), Is(true, Conjunctions.Or)));
            Assert.False(Holds(workflowInstance, Is(false), Is(true, Conjunctions.Or), Is(false)));
            // And binds tighter than Or: this reads as T or (F and F), which is true, whereas left
            // to right, (T or F) and F, would be false.
            Assert.True(Holds(workflowInstance, Is(true), Is(false, Conjunctions.Or), Is(false)));
            // A group's own Conjunction joins it to what comes before, and the conditions after it
            // are its contents: F or (T) is true, while F and (T) is false.
            Assert.True(Holds(workflowInstance, Is(false), Group(Conjunctions.Or), Is(true)));
            Assert.False(Holds(workflowInstance, Is(false), Group(Conjunctions.And), Is(true)));
            Assert.False(Holds(workflowInstance, Is(true), Group(Conjunctions.And), Is(false), Is(false, Conjunctions.Or)));
            Assert.True(Holds(workflowInstance, Is(false), Group(Conjunctions.And), Is(true), Group(Conjunctions.Or), Is(true)));
            // An empty list does not hold, and neither does an empty group, even after Or.
            Assert.False(Holds(workflowInstance));
            Assert.False(Holds(workflowInstance, Group(Conjunctions.And)));
            Assert.False(Holds(workflowInstance, Is(false), Group(Conjunctions.Or)));
        }
    }
}
