/*
 * Holds the fields of an outgoing event or alarm. MileStone.Send builds an EventHeader from Name,
 * Type, Message and ItemID, then sends whatever ConfigurateData makes of that header.
 */
namespace TallaRen.Cynovex.MilestonePlayerExecutor.Contracts.Messaging
{
    internal abstract class MessageWrapper
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string Message { get; set; }

        public string Description { get; set; }

        public ushort State { get; set; }

        public string StateName { get; set; }

        public string ItemID { get; set; }

        public abstract object ConfigurateData(object header);
    }
}
