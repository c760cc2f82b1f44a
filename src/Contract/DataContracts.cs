/*
 * Data contracts that the client and the tuning service exchange: sessions, machine descriptions,
 * power limits, DPTF settings, and benchmark and thermal test records. Only members marked
 * DataMember or EnumMember cross the wire, so the Equals overrides and operators act only on each
 * side's own copies. DptfSetting and DptfPsvtSetting compare by value, field by field, so two
 * settings built apart can still be matched. Each result and thermal test record carries the
 * SystemSetting it was taken under, which ties a session id to the power and DPTF settings in
 * force.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    [DataContract]
    public class Session
    {
        /// <summary>
        /// The id that the session-scoped service operations take together with the machine id.
        /// </summary>
        [DataMember]
        public int SessionId { get; set; }
    }

    /// <summary>
    /// The processor families the tuning service tells apart by their CPUID signature.
    /// </summary>
    [DataContract]
    public enum Platform
    {
        /// <summary>
        /// EnumMember without a Value serializes each member by its name, so renaming a member
        /// changes the wire format that both sides must agree on.
        /// </summary>
        [EnumMember] Unknown,
        [EnumMember] Skylake,
        [EnumMember] KabyLake,
        [EnumMember] CannonLake,
        [EnumMember] IceLake,
        [EnumMember] CometLake,
        [EnumMember] TigerLake,
        [EnumMember] AlderLake
    }

    [DataContract]
    public class DppaServiceStatus
    {
        /// <summary>
        /// The platforms the service reports it can handle, one entry per platform.
        /// </summary>
        [DataMember]
        public Platform[] SupportedPlatform { get; set; }
    }

    /// <summary>
    /// Sent as the detail of the typed faults that the FaultContract operations of IDppaService
    /// declare.
    /// </summary>
    [DataContract]
    public enum DppaServiceError
    {
        [EnumMember] UnexpectedError,
        [EnumMember] NotAllowed,
        [EnumMember] ConfigFile,
        [EnumMember] StringBegin
    }

    [DataContract]
    public class SystemData
    {
        [DataMember] public string Processor { get; set; }
        [DataMember] public string MCU { get; set; }
        [DataMember] public string Memory { get; set; }
        [DataMember] public string BIOS { get; set; }
        [DataMember] public string Panel { get; set; }
        [DataMember] public string IGfxVersion { get; set; }
        [DataMember] public string DptfVersion { get; set; }
        [DataMember] public string OS { get; set; }
        [DataMember] public string Storage { get; set; }
        [DataMember] public string ChipsetVersion { get; set; }
        [DataMember] public string ME { get; set; }
    }

    [DataContract]
    public class SystemInformation
    {
        [DataMember] public string Customer { get; set; }
        [DataMember] public string Project { get; set; }
        [DataMember] public string FormFactor { get; set; }
        [DataMember] public string SampleStage { get; set; }
        [DataMember] public double ThermalCoolingCapability { get; set; }
    }

    /// <summary>
    /// Power limits in watts; null where the system does not report one.
    /// </summary>
    [DataContract]
    public class PowerSetting
    {
        [DataMember] public double? MsrPl1 { get; set; }
        [DataMember] public double? MmioPl1 { get; set; }
        [DataMember] public double? MsrPl2 { get; set; }
        [DataMember] public double? MmioPl2 { get; set; }
        [DataMember] public double? PeciPl2 { get; set; }
    }

    /// <summary>
    /// One passive table entry: when Destination reaches PassiveTemp, the power of Source is
    /// lowered in steps of StepSize, checked every SamplePeriod seconds.
    /// </summary>
    [DataContract]
    public class DptfPsvtSetting
    {
        [DataMember] public string Source { get; set; }
        [DataMember] public string Destination { get; set; }
        [DataMember] public double PassiveTemp { get; set; }
        [DataMember] public double StepSize { get; set; }
        [DataMember] public double SamplePeriod { get; set; }

        public override bool Equals(object obj)
        {
            // The as cast gives null for a null argument or an unrelated type, and both then end
            // in false.
            DptfPsvtSetting other = obj as DptfPsvtSetting;
            // Doubles compare exactly, so a PassiveTemp of 95 and one of 95.0000001 make two
            // different entries.
            return other != null && Source == other.Source && Destination == other.Destination &&
                PassiveTemp == other.PassiveTemp && StepSize == other.StepSize && SamplePeriod == other.SamplePeriod;
        }

        public override int GetHashCode()
        {
            // Hashes only two of the fields that Equals checks, so equal entries always hash
            // alike; entries that differ only in step size, sample period or destination share a
            // hash.
            return (Source ?? "").GetHashCode() ^ PassiveTemp.GetHashCode();
        }
    }

    /// <summary>
    /// Compared by value, so a setting read back from the system equals the one written.
    /// </summary>
    [DataContract]
    public class DptfSetting
    {
        [DataMember] public double? MinPl1 { get; set; }
        [DataMember] public double? MaxPl1 { get; set; }
        /// <summary>
        /// The initializer runs only for objects made with new; DataContractSerializer does not run
        /// initializers, so a received setting takes its list from the message.
        /// </summary>
        [DataMember] public List<DptfPsvtSetting> PsvtSettings { get; set; } = new List<DptfPsvtSetting>();

        public override bool Equals(object obj)
        {
            DptfSetting other = obj as DptfSetting;
            // Lifted == on the nullable limits counts null equal to null but not to any number;
            // SequenceEqual compares entries in order, so lists [A, B] and [B, A] are unequal.
            return other != null && MinPl1 == other.MinPl1 && MaxPl1 == other.MaxPl1 &&
                PsvtSettings.SequenceEqual(other.PsvtSettings);
        }

        public override int GetHashCode()
        {
            // Using the list's count keeps the hash consistent with Equals, since equal lists
            // always have equal length.
            return MinPl1.GetHashCode() ^ MaxPl1.GetHashCode() ^ PsvtSettings.Count;
        }

        public static bool operator ==(DptfSetting a, DptfSetting b)
        {
            // ReferenceEquals avoids calling this operator again; null == null is true, and a null
            // left side with a non-null right side is false.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(DptfSetting a, DptfSetting b)
        {
            // Defined through == so the two operators can never disagree.
            return !(a == b);
        }
    }

    /// <summary>
    /// A new setting has an empty PowerSetting, which the client fills in place.
    /// </summary>
    [DataContract]
    public class SystemSetting
    {
        [DataMember] public int SessionId { get; set; }
        [DataMember] public DptfSetting DptfSetting { get; set; }
        /// <summary>
        /// As with PsvtSettings, this initializer applies only to objects made with new, not to
        /// deserialized ones.
        /// </summary>
        [DataMember] public PowerSetting PowerSetting { get; set; } = new PowerSetting();
    }

    [DataContract]
    public class CinebenchOverview
    {
        [DataMember] public int Id { get; set; }
    }

    [DataContract]
    public class Overview3DMark11
    {
        [DataMember] public int Id { get; set; }
    }

    [DataContract]
    public class CinebenchScore
    {
        [DataMember] public double Value { get; set; }
    }

    [DataContract]
    public class Score3DMark11
    {
        [DataMember] public double? TotalScore { get; set; }
    }

    [DataContract]
    public class CinebenchResult
    {
        /// <summary>
        /// The setting that was in force when the scores were taken.
        /// </summary>
        [DataMember] public SystemSetting SystemSetting { get; set; }
        [DataMember] public List<CinebenchScore> Scores { get; set; }
    }

    [DataContract]
    public class Result3DMark11
    {
        [DataMember] public SystemSetting SystemSetting { get; set; }
        [DataMember] public List<Score3DMark11> Scores { get; set; }
    }

    /// <summary>
    /// A thermal test to run, or the one a test ran with. DptfIsEffective tells whether a passive
    /// table was in force.
    /// </summary>
    [DataContract]
    public class ThermalTestSetting
    {
        [DataMember] public double Pl1 { get; set; }
        [DataMember] public int IdleSecond { get; set; }
        [DataMember] public int WorkloadSecond { get; set; }
        [DataMember] public double TestTemperature { get; set; }
        [DataMember] public bool DptfIsEffective { get; set; }
    }

    [DataContract]
    public class ThermalTest
    {
        [DataMember] public SystemSetting SystemSetting { get; set; }
        [DataMember] public int WorkloadStartIndex { get; set; }
        [DataMember] public bool AmbientIsStable { get; set; }
        [DataMember] public double WorkloadAveragePower { get; set; }
        [DataMember] public double WorkloadSkinTemperature { get; set; }
        [DataMember] public bool HitTcc { get; set; }
    }

    [DataContract]
    public class ThermalTestOverview
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public bool AmbientIsStable { get; set; }
        [DataMember] public bool Valid { get; set; }
        /// <summary>
        /// The setting the test ran with.
        /// </summary>
        [DataMember] public ThermalTestSetting Setting { get; set; }
    }
}
