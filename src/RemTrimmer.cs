/*
 * Identifies a trimmer by unit, name and two scope strings, with value equality over all four so
 * that instances can be compared or used as hash keys.
 */
using System;

namespace Galmeria.Phoenix.BusinessLogic.RealEarMeasurementManager
{
    public class RemTrimmer : IEquatable<RemTrimmer>
    {
        public string TrimmerUnit { get; set; }
        public string TrimmerName { get; set; }
        public string SystemPartScope { get; set; }
        public string TrimmerScope { get; set; }

        public bool Equals(RemTrimmer other)
        {
            if(other == null)
            {
                return false;
            }

            if(ReferenceEquals(this, other))
            {
                return true;
            }

            // string.Equals is ordinal and treats two nulls as equal, so unset fields match each
            // other.
            return string.Equals(this.TrimmerUnit, other.TrimmerUnit) && string.Equals(this.TrimmerName, other.TrimmerName) && string.Equals(this.SystemPartScope, other.SystemPartScope) && string.Equals(this.TrimmerScope, other.TrimmerScope);
        }

        public override bool Equals(object obj)
        {
            if(obj == null)
            {
                return false;
            }

            if(ReferenceEquals(this, obj))
            {
                return true;
            }

            // The exact type check means a ConfigurableRemTrimmer never equals a plain RemTrimmer
            // through this overload, though the typed Equals above still compares fields only.
            if(obj.GetType() != this.GetType())
            {
                return false;
            }

            return this.Equals((RemTrimmer)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the four fields' hashes with multiplier 397, with null counting as 0;
                // unchecked lets the multiplication wrap instead of throwing.
                var hashCode = (this.TrimmerUnit != null ? this.TrimmerUnit.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.TrimmerName != null ? this.TrimmerName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.SystemPartScope != null ? this.SystemPartScope.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (this.TrimmerScope != null ? this.TrimmerScope.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
