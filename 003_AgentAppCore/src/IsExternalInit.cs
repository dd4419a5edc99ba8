namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the records compile on netstandard2.0 and net48, which lack this type.
    /// </summary>
    internal static class IsExternalInit
    {
    }
}
