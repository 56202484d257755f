/*
 * Stores one alarm's fields on the shared message base, then builds a VideoOS.Platform.Data.Alarm
 * from a caller-supplied event header plus the alarm's state and description.
 */
using TallaRen.Cynovex.MilestonePlayerExecutor.Contracts.Messaging;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Sdk.Common
{
    internal sealed class AlarmMessage : MessageWrapper
    {
        public AlarmMessage(string alarmName, string alarmType, string alarmMessage, ushort alarmState, string alarmStateName, string alarmDescription, string elementID)
        {
            Name = alarmName;
            Type = alarmType;
            Message = alarmMessage;
            Description = alarmDescription;
            State = alarmState;
            StateName = alarmStateName;
            ItemID = elementID;
        }

        /// <summary>
        /// The header must be a VideoOS EventHeader, or the cast throws InvalidCastException. Only
        /// StateName, State and Description are copied into the Alarm; Name, Type, Message and
        /// ItemID stay on the wrapper.
        /// </summary>
        public override object ConfigurateData(object header)
        {
            return new VideoOS.Platform.Data.Alarm()
            {
                EventHeader = (VideoOS.Platform.Data.EventHeader)header,
                StateName = StateName,
                State = State,
                Description = Description
            };
        }

    }
}
