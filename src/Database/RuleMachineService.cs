using System.Runtime.Serialization;
namespace TORLATIX.ValvaRia.RM.Database.RuleMachineService
{
    /// <summary>
    /// A rule of the rule machine: its positions, each run as one step.
    /// </summary>
    [DataContract]
    public class Rule
    {
        [DataMember]
        public RulePosition[] RulePositions { get; set; }
    }

    [DataContract]
    public class RulePosition
    {
        [DataMember]
        public PositionDefinition PositionDefinition { get; set; }

        [DataMember]
        public PositionResult Result { get; set; }
    }

    /// <summary>
    /// The result a position reported, e.g. its "Message" entry.
    /// </summary>
    [DataContract]
    public class PositionResult
    {
        [DataMember]
        public RMParameterEntry[] Entry { get; set; }
    }

    [DataContract]
    public class PositionDefinition
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public RMMethod[] RMMethods { get; set; }
    }

    [DataContract]
    public class RMMethod
    {
        [DataMember]
        public RMMethodType MethodType { get; set; }

        /// <summary>
        /// Path of the module library; set by BaseRMHost.GetMethods from the position ID.
        /// </summary>
        [DataMember]
        public string LibraryName { get; set; }

        /// <summary>
        /// The method's parameter set as RMParameter XML.
        /// </summary>
        [DataMember]
        public string MethodParameter { get; set; }
    }

    [DataContract]
    public enum RMMethodType
    {
        [EnumMember]
        PreConditionExec,
        [EnumMember]
        Exec,
        [EnumMember]
        AfterExec
    }
}
