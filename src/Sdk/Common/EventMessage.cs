/*
 * Stores an event's name, type, message and element ID on the shared message base, then builds
 * VideoOS event data from a caller-supplied header.
 */
using TallaRen.Cynovex.MilestonePlayerExecutor.Contracts.Messaging;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Sdk.Common
{
    internal sealed class EventMessage : MessageWrapper
    {
        public EventMessage(string eventName, string eventType, string eventMessage, string elementID)
        {
            Name = eventName;
            Type = eventType;
            Message = eventMessage;
            ItemID = elementID;
        }

        /// <summary>
        /// The cast throws InvalidCastException unless the header is a VideoOS EventHeader. Each
        /// call attaches a new, empty EventSequence.
        /// </summary>
        public override object ConfigurateData(object header)
        {
            return new VideoOS.Platform.Data.EventData()
            {
                EventHeader = (VideoOS.Platform.Data.EventHeader)header,
                EventSequence = new VideoOS.Platform.Data.EventSequence()
            };
        }

    }
}
