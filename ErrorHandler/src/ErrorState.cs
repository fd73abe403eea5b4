/*
 * Immutable snapshot of one error's text, LED code and active flag, compared by value over all
 * three fields.
 */
using System;

namespace ErrorHandler
{
    public readonly struct ErrorState
    {
        public ErrorState(Boolean isCurrentlyActive, String errorString, Int32 ledCode)
        {
            IsCurrentlyActive = isCurrentlyActive;
            ErrorString = errorString;
            LedCode = ledCode;
        }

        public Boolean IsCurrentlyActive { get; }

        public String ErrorString { get; }

        public Int32 LedCode { get; }

        public override String ToString()
        {
            // The empty prefix yields "active" and "in" yields "inactive", e.g. 'x' inactive (3).
            return $"'{ErrorString}' {(IsCurrentlyActive ? "" : "in")}active ({LedCode})";
        }

        public override Boolean Equals(Object obj)
        {
            // Requires an exact type match, so boxed values of other types compare unequal.
            if (obj is null || GetType() != obj.GetType())
            {
                return false;
            }

            var state = (ErrorState)obj;

            return ErrorString == state.ErrorString && LedCode == state.LedCode && IsCurrentlyActive == state.IsCurrentlyActive;
        }

        public override Int32 GetHashCode()
        {
            var hashCode = -177567199;
            // Combines the same three fields that Equals compares, so equal states get equal
            // hashes.
            hashCode = hashCode * -1521134295 + ErrorString.GetHashCode();
            hashCode = hashCode * -1521134295 + LedCode.GetHashCode();
            hashCode = hashCode * -1521134295 + IsCurrentlyActive.GetHashCode();

            return hashCode;
        }
    }
}
