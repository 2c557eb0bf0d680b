namespace VsSimulatorDiag.Services;

/// <summary>The length, modification time and hash of a file.</summary>
internal sealed record ImageStamp(long Length, long Modified, string Hash);
