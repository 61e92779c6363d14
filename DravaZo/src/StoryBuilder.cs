using DravaZo.HL7Descriptions;
using DravaZo.MessageHighlighters;
using System.Collections.Generic;
using System.Text;

namespace DravaZo
{
    /// <summary>
    /// Builds the outline of a message that is shown as its tooltip: a line for each segment, then what the highlighters found
    /// </summary>
    public class StoryBuilder
    {
        private readonly DescriptionManager descriptionManager;
        private readonly List<ValidationResult> validationResults;

        /// <summary>
        /// creates a story builder
        /// </summary>
        /// <param name="descriptionManager">describes the segments</param>
        /// <param name="validationResults">what the highlighters found; null when the message was not validated</param>
        public StoryBuilder(DescriptionManager descriptionManager, List<ValidationResult> validationResults)
        {
            this.descriptionManager = descriptionManager;
            this.validationResults = validationResults;
        }

        /// <summary>
        /// Builds the story, e.g. "PID Patient Identification"
        /// </summary>
        public string BuildStory(List<Segment> segments)
        {
            var story = new StringBuilder();
            foreach (var segment in segments)
            {
                var xSegment = descriptionManager.GetSegment(segment);
                story.AppendLine(segment.Header + " " + (xSegment != null ? xSegment.Description : "Unknown Segment"));
            }

            if (validationResults != null)
            {
                foreach (var validationResult in validationResults)
                {
                    if (validationResult.Result)
                        story.AppendLine(validationResult.Path + ": " + validationResult.MessageHighlighter.GetResultText());
                }
            }
            return story.ToString();
        }
    }
}
