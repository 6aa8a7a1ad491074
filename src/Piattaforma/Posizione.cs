namespace GalleNor.Piattaforma;

/// <summary>Posizione dell'aereo: coordinate, prua e quota.</summary>
public sealed record Posizione(double Latitudine, double Longitudine, double Prua, double Quota);
