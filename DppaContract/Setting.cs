/*
 * Defines the system setting a test runs under and its parts (power limits, Dptf participants and
 * Psvt entries) as value-like classes. Each class implements Equals, GetHashCode, == and != by
 * content, and implements Clone as a deep copy. Floating-point members are compared through
 * BasicFunc, which rounds values scaled by a precision factor so that differences below that
 * resolution read as equal. SystemSetting composes a PowerSetting and a DptfSetting and delegates
 * comparison, hashing and cloning to them. DptfSetting compares its lists as multisets, ignoring
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Intel.Cysafen.Dppa.Contract
{
    public static class BasicFunc
    {
        /// <summary>
        /// Two nullable values are equal when both are set and match after rounding, or when both
        /// are null; one null and one set is unequal. For example, at the default 10000, 1.23451
        /// and 1.23449 scale to 12345.1 and 12344.9, both round to 12345, and so they are equal.
        /// </summary>
        public static bool IsFloatEqual(double? a, double? b, int precision = 10000)
        {
            if (a.HasValue && b.HasValue)
                return IsFloatEqual(a.Value, b.Value, precision);
            else
                return !(a.HasValue || b.HasValue);
        }
        /// <summary>
        /// Scales both values by precision and rounds to a whole number with Math.Round's default
        /// ties-to-even rule, so with the default the values are compared to four decimals. Values
        /// either side of a rounding boundary can still differ: 1.00004 and 1.00006 become 10000.4
        /// and 10000.6, which round to 10000 and 10001, so they are unequal although they are only
        /// 0.00002 apart.
        /// </summary>
        public static bool IsFloatEqual(double a, double b, int precision = 10000)
        {
            return Math.Round(a * precision) == Math.Round(b * precision);
        }
        /// <summary>
        /// Hashes the same rounded, scaled value that IsFloatEqual compares, and a null value
        /// hashes to 0.
        /// </summary>
        public static int GetFloatHashCode(double? a, int precision = 10000)
        {
            return a.HasValue ? Math.Round(a.Value * precision).GetHashCode() : 0;
        }
    }

    [DataContract]
    public class PowerSetting : IEquatable<PowerSetting>, ICloneable
    {
        [DataMember]
        public double? MsrPl1 { get; set; }
        [DataMember]
        public double? MsrTau { get; set; }
        [DataMember]
        public double? MsrPl2 { get; set; }
        [DataMember]
        public double? MmioPl1 { get; set; }
        [DataMember]
        public double? MmioTau { get; set; }
        [DataMember]
        public double? MmioPl2 { get; set; }
        [DataMember]
        public double? PeciPl1 { get; set; }
        [DataMember]
        public double? PeciTau { get; set; }
        [DataMember]
        public double? PeciPl2 { get; set; }
        [DataMember]
        public double TccOffset { get; set; }

        /// <summary>
        /// All ten values must match under BasicFunc's four-decimal rounding, and a null argument
        /// gives false.
        /// </summary>
        public bool Equals(PowerSetting other)
        {
            if (other == null) return false;
            return BasicFunc.IsFloatEqual(MsrPl1, other.MsrPl1) &&
                BasicFunc.IsFloatEqual(MsrTau, other.MsrTau) &&
                BasicFunc.IsFloatEqual(MsrPl2, other.MsrPl2) &&
                BasicFunc.IsFloatEqual(MmioPl1, other.MmioPl1) &&
                BasicFunc.IsFloatEqual(MmioTau, other.MmioTau) &&
                BasicFunc.IsFloatEqual(MmioPl2, other.MmioPl2) &&
                BasicFunc.IsFloatEqual(PeciPl1, other.PeciPl1) &&
                BasicFunc.IsFloatEqual(PeciTau, other.PeciTau) &&
                BasicFunc.IsFloatEqual(PeciPl2, other.PeciPl2) &&
                BasicFunc.IsFloatEqual(TccOffset, other.TccOffset);
        }

        public override bool Equals(object obj)
        {
            // Any PowerSetting goes to the typed comparison; every other argument falls back to
            // object.Equals reference equality, which is false for null and for an object of
            // another type.
            if (obj is PowerSetting)
                return Equals(obj as PowerSetting);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // XOR of the per-field rounded hashes; null fields contribute 0.
            return
                BasicFunc.GetFloatHashCode(MsrPl1)    ^
                BasicFunc.GetFloatHashCode(MsrTau)    ^
                BasicFunc.GetFloatHashCode(MsrPl2)    ^
                BasicFunc.GetFloatHashCode(MmioPl1)   ^
                BasicFunc.GetFloatHashCode(MmioTau)   ^
                BasicFunc.GetFloatHashCode(MmioPl2)   ^
                BasicFunc.GetFloatHashCode(PeciPl1)   ^
                BasicFunc.GetFloatHashCode(PeciTau)   ^
                BasicFunc.GetFloatHashCode(PeciPl2)   ^
                BasicFunc.GetFloatHashCode(TccOffset);
        }

        /// <summary>
        /// Member-wise copy; every member is a value type or a nullable value type, so the copy
        /// shares nothing with the original.
        /// </summary>
        public object Clone()
        {
            return new PowerSetting()
            {
                MsrPl1 = this.MsrPl1,
                MsrTau = this.MsrTau,
                MsrPl2 = this.MsrPl2,
                MmioPl1 = this.MmioPl1,
                MmioTau = this.MmioTau,
                MmioPl2 = this.MmioPl2,
                PeciPl1 = this.PeciPl1,
                PeciTau = this.PeciTau,
                PeciPl2 = this.PeciPl2,
                TccOffset = this.TccOffset
            };
        }

        /// <summary>
        /// The object casts avoid recursing into this operator. A non-null left side delegates to
        /// Equals, so a null right side gives false, and a null left side equals only a null right
        /// side.
        /// </summary>
        public static bool operator ==(PowerSetting s1, PowerSetting s2)
        {
            if ((object)s1 != null)
                return s1.Equals(s2);
            return ((object)s2 == null);
        }

        /// <summary>
        /// Mirror of ==: it negates Equals for a non-null left side, and otherwise it is true only
        /// when the right side is non-null.
        /// </summary>
        public static bool operator !=(PowerSetting s1, PowerSetting s2)
        {
            if ((object)s1 != null)
                return !s1.Equals(s2);
            return ((object)s2 != null);
        }
    }

    [DataContract]
    public class DptfParticipant : IEquatable<DptfParticipant>, ICloneable
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string AcpiScope { get; set; }
        public DptfParticipant(int id, string name, string acpiScope)
        {
            this.Id = id;
            this.Name = name;
            this.AcpiScope = acpiScope;
        }

        public bool Equals(DptfParticipant other)
        {
            if (other == null)
                return false;
            // Exact match on all three; string == compares content ordinally, so a difference in
            // case makes two participants unequal.
            return Id == other.Id &&
                Name == other.Name &&
                AcpiScope == other.AcpiScope;
        }

        public override bool Equals(object obj)
        {
            if (obj is DptfParticipant)
                return Equals(obj as DptfParticipant);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Name and AcpiScope must be non-null here, because GetHashCode is called on each
            // directly.
            return
                Id.GetHashCode() ^
                Name.GetHashCode() ^
                AcpiScope.GetHashCode();
        }

        public object Clone()
        {
            // Strings are immutable, so reusing the same references still gives an independent
            // copy.
            return new DptfParticipant(this.Id, this.Name, this.AcpiScope);
        }

        public static bool operator ==(DptfParticipant s1, DptfParticipant s2)
        {
            if ((object)s1 != null)
                return s1.Equals(s2);
            return ((object)s2 == null);
        }

        public static bool operator !=(DptfParticipant s1, DptfParticipant s2)
        {
            if ((object)s1 != null)
                return !s1.Equals(s2);
            return ((object)s2 != null);
        }
    }

    [DataContract]
    public class DptfPsvtSetting : IEquatable<DptfPsvtSetting>, ICloneable
    {
        [DataMember]
        public DptfParticipant Source { get; set; }
        [DataMember]
        public DptfParticipant Destination { get; set; }
        [DataMember]
        public double SamplePeriod { get; set; }
        [DataMember]
        public double PassiveTemp { get; set; }
        [DataMember]
        public double StepSize { get; set; }

        public bool Equals(DptfPsvtSetting other)
        {
            if (other == null)
                return false;
            // Participants are compared through DptfParticipant's == operator, so two null sources
            // count as equal and a single null as unequal; the three doubles use four-decimal
            // rounding.
            return
                Source == other.Source &&
                Destination == other.Destination &&
                BasicFunc.IsFloatEqual(SamplePeriod, other.SamplePeriod) &&
                BasicFunc.IsFloatEqual(PassiveTemp, other.PassiveTemp) &&
                BasicFunc.IsFloatEqual(StepSize, other.StepSize);
        }

        public override bool Equals(object obj)
        {
            if (obj is DptfPsvtSetting)
                return Equals(obj as DptfPsvtSetting);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Source and Destination must be non-null, because GetHashCode is called on each.
            return
                Source.GetHashCode() ^
                Destination.GetHashCode() ^
                BasicFunc.GetFloatHashCode(SamplePeriod) ^
                BasicFunc.GetFloatHashCode(PassiveTemp) ^
                BasicFunc.GetFloatHashCode(StepSize);
        }

        public object Clone()
        {
            // Deep copy that clones both participants, so Source and Destination must be non-null.
            return new DptfPsvtSetting()
            {
                Source = this.Source.Clone() as DptfParticipant,
                Destination = this.Destination.Clone() as DptfParticipant,
                SamplePeriod = this.SamplePeriod,
                PassiveTemp = this.PassiveTemp,
                StepSize = this.StepSize
            };
        }

        public static bool operator ==(DptfPsvtSetting s1, DptfPsvtSetting s2)
        {
            if ((object)s1 != null)
                return s1.Equals(s2);
            return ((object)s2 == null);
        }

        public static bool operator !=(DptfPsvtSetting s1, DptfPsvtSetting s2)
        {
            if ((object)s1 != null)
                return !s1.Equals(s2);
            return ((object)s2 != null);
        }
    }

    [DataContract]
    public class DptfSetting : IEquatable<DptfSetting>, ICloneable
    {
        /// <summary>
        /// Participants and PsvtSettings have private setters and start empty; callers fill them in
        /// place, and Clone copies them element by element.
        /// </summary>
        [DataMember]
        public List<DptfParticipant> Participants { get; private set; } = new List<DptfParticipant>();
        [DataMember]
        public List<DptfPsvtSetting> PsvtSettings { get; private set; } = new List<DptfPsvtSetting>();
        /// <summary>
        /// Optional Pl1 bounds; a null bound equals only another null.
        /// </summary>
        [DataMember]
        public double? MinPl1 { get; set; }
        [DataMember]
        public double? MaxPl1 { get; set; }

        /// <summary>
        /// Order-insensitive multiset check: copy l1, then for each element of l2 find and remove
        /// one equal element from the copy, and fail on any miss. For example, l1 [A, A, B] against
        /// l2 [A, B, B]: A removes one A, B removes B, and the second B finds nothing, so the
        /// result is false. l1 must be non-null because it is enumerated before l2 is checked.
        /// </summary>
        private static bool CheckList<T>(List<T> l1, List<T> l2) where T : IEquatable<T>
        {
            var temp = new List<T>();
            foreach (var e in l1)
                temp.Add(e);

            if (l2 == null)
                return false;

            if (l2.Count != l1.Count)
                return false;

            foreach (var e in l2)
            {
                var i = 0;
                // The IEquatable<T> constraint makes this the typed content comparison, and it
                // requires each element copied from l1 to be non-null.
                while (i < temp.Count && !temp[i].Equals(e))
                    i++;

                if (i < temp.Count)
                    temp.RemoveAt(i);
                else
                    return false;
            }
            return true;
        }

        private static int GetListHash<T>(List<T> target)
        {
            // XOR ignores order, which matches CheckList's order-insensitive equality, and an
            // empty list hashes to 0. Equal elements cancel in pairs, so [A, A] hashes the same as
            // an empty list.
            int ret = 0;
            foreach (var e in target)
                ret ^= e.GetHashCode();
            return ret;
        }

        public bool Equals(DptfSetting other)
        {
            if (other == null) return false;
            // Both lists are compared regardless of order, then the two optional bounds at four
            // decimals.
            return
                CheckList(Participants, other.Participants) &&
                CheckList(PsvtSettings, other.PsvtSettings) &&
                BasicFunc.IsFloatEqual(MinPl1, other.MinPl1) &&
                BasicFunc.IsFloatEqual(MaxPl1, other.MaxPl1);
        }

        public override bool Equals(object obj)
        {
            if (obj is DptfSetting)
                return Equals(obj as DptfSetting);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return
                GetListHash(Participants) ^
                GetListHash(PsvtSettings) ^
                BasicFunc.GetFloatHashCode(MinPl1) ^
                BasicFunc.GetFloatHashCode(MaxPl1);
        }

        public object Clone()
        {
            // Builds a new instance and clones each element into its fresh lists, so changing the
            // copy's lists or their entries leaves the original untouched.
            var ret = new DptfSetting();
            foreach (var e in Participants)
                ret.Participants.Add(e.Clone() as DptfParticipant);
            foreach (var e in PsvtSettings)
                ret.PsvtSettings.Add(e.Clone() as DptfPsvtSetting);
            ret.MinPl1 = MinPl1;
            ret.MaxPl1 = MaxPl1;
            return ret;
        }

        public static bool operator ==(DptfSetting s1, DptfSetting s2)
        {
            if ((object)s1 != null)
                return s1.Equals(s2);
            return (object)s2 == null;
        }

        public static bool operator !=(DptfSetting s1, DptfSetting s2)
        {
            if ((object)s1 != null)
                return !s1.Equals(s2);
            return (object)s2 != null;
        }
    }

    [DataContract]
    public class SystemSetting : IEquatable<SystemSetting>, ICloneable
    {
        [DataMember]
        public int Id { get; set; }
        [DataMember]
        public int SessionId { get; set; }
        /// <summary>
        /// PowerSetting and DptfSetting start as empty instances, so a new setting can be compared,
        /// hashed and cloned at once; GetHashCode and Clone require both to stay non-null.
        /// </summary>
        [DataMember]
        public PowerSetting PowerSetting { get; set; } = new PowerSetting();
        [DataMember]
        public DptfSetting DptfSetting { get; set; } = new DptfSetting();
        [DataMember]
        public int? FanSpeed { get; set; }

        public bool Equals(SystemSetting other)
        {
            if (other == null)
                return false;
            // Compares SessionId, then both parts through their null-aware == operators, then the
            // nullable FanSpeed, where null equals only null. Id is left out, so the same
            // configuration stored under two ids compares equal.
            return SessionId == other.SessionId &&
                this.PowerSetting == other.PowerSetting &&
                this.DptfSetting == other.DptfSetting &&
                FanSpeed == other.FanSpeed;
        }

        public override bool Equals(object obj)
        {
            if (obj is SystemSetting)
                return Equals(obj as SystemSetting);
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Leaves out Id, as Equals does; a null FanSpeed hashes to 0.
            return
                SessionId.GetHashCode() ^
                this.PowerSetting.GetHashCode() ^
                this.DptfSetting.GetHashCode() ^
                FanSpeed.GetHashCode();
        }

        public object Clone()
        {
            // Deep copy, including Id; both parts are cloned, so the copy can be changed without
            // affecting this instance.
            return new SystemSetting()
            {
                Id = this.Id,
                SessionId = this.SessionId,
                PowerSetting = this.PowerSetting.Clone() as PowerSetting,
                DptfSetting = this.DptfSetting.Clone() as DptfSetting,
                FanSpeed = this.FanSpeed
            };
        }

        public static bool operator ==(SystemSetting s1, SystemSetting s2)
        {
            if ((object)s1 != null)
                return s1.Equals(s2);
            return (object)s2 == null;
        }

        public static bool operator !=(SystemSetting s1, SystemSetting s2)
        {
            if ((object)s1 != null)
                return !s1.Equals(s2);
            return (object)s2 != null;
        }
    }
}
