namespace System.Runtime.CompilerServices {
    /// <summary>
    /// Compiler marker for init-only properties on .NET Framework/netstandard2.0.
    /// </summary>
    public class IsExternalInit {
    }
}
