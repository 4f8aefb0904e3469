namespace VELNORA.Desktop.Operations
{
    /// <summary>
    /// The kind of string AssocQueryString returns (ASSOCSTR).
    /// </summary>
    public enum AssocStr
    {
        /// <summary>
        /// ASSOCSTR_EXECUTABLE: the path of the program registered for the type.
        /// </summary>
        Executable = 2
    }
}
