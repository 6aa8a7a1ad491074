/*
 * Immutable location record; LunghezzaPistaM is nullable, so a runway length may be absent.
 */
namespace GalleNor.Simulatore;
public sealed record Luogo(string Icao, string Pista, double? LunghezzaPistaM, string Gate);
