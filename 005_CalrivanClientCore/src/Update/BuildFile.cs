using System.Net.Http;
using System.Runtime.CompilerServices;

namespace Calrivan.ClientCore.Update;

/// <summary>
/// One platform's download as the signed manifest lists it: the archive,
/// its size and SHA-256, the folder it unpacks to and the executable inside.
/// </summary>
public sealed record BuildFile(
    string Platform, string File, long Size, string Sha256, string Root, string Exe);
