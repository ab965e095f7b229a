namespace Obririx.Net;

/// <summary>One connect request's admission decision, Pass being admit.</summary>
public enum Admission : byte
{
    /// <summary>
    /// Pass is the zero value, so a default Admission admits.
    /// </summary>
    Pass,
    Drop,
    Kick,
}
