namespace VsSimulatorDiag.Domain;
/// <summary>Une image est identifiée par le bloc image-…-condOptique du nom.</summary>
internal sealed record SourceImage(string Path,string Hash,string? Reference);
