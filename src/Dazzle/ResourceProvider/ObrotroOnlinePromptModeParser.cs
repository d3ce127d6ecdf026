/*
 * Maps the first value of a description-field property to an ObrotroOnlinePromptMode, returning
 * null when there is no value or the value is not recognized.
 */
using System.Linq;
using System.Collections.Generic;
using Dazzle.Model;
using Dazzle.DB;

namespace Dazzle.ResourceProvider {
    public static class ObrotroOnlinePromptModeParser {
        public const string OBROTRO_ONLINE_PROMPT_MODE_PROPERTY_KEY = "ObrotroOnlinePromptMode";

        public static ObrotroOnlinePromptMode? ParseFromDescriptionFieldProperty(IEnumerable<string> values, TraceModule trace) {
            ObrotroOnlinePromptMode? obrotroOnlinePromptMode = null;
            // Only the first value counts, and matching is exact and case-sensitive, so "none" is
            // treated as unknown.
            if (values != null && values.Any()) {
                string stringValue = values.First();
                switch (stringValue) {
                    case "None":
                        return ObrotroOnlinePromptMode.NoPrompt;

                    case "FreeTrial":
                        return ObrotroOnlinePromptMode.FreeTrial;

                    case "Corporate":
                        return ObrotroOnlinePromptMode.Corporate;

                    default:
                        // An unknown value is logged as an error and yields null, the same result
                        // as a missing property.
                        trace.Error("GoToMeetingPrompt property has an undefined value ({0}). It will be treated as not specified.", stringValue);
                        return obrotroOnlinePromptMode;
                }
            }
            return obrotroOnlinePromptMode;
        }
    }
}
