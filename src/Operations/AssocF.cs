using System;

namespace VELNORA.Desktop.Operations
{
    /// <summary>
    /// Flags of Shlwapi's AssocQueryString (ASSOCF).
    /// </summary>
    [Flags]
    public enum AssocF : uint
    {
        /// <summary>
        /// ASSOCF_VERIFY: checks that the association really exists on the machine.
        /// </summary>
        Verify = 0x40
    }
}
