/*
 * Holds one immutable snapshot of simulator readings as init-only properties, covering flight
 * state, weather, weights, per-engine arrays and a Luogo value. Per-engine values are meant to be
 * read by index through N1Motore and GiriMotore.
 */
using System;

namespace GalleNor.Simulatore;
public sealed record Campione
{
    public DateTime Tempo { get; init; }
    public bool InPausa { get; init; }
    public bool ATerra { get; init; }
    public double QuotaFt { get; init; }
    public double RadioaltimetroFt { get; init; }

    public double VelocitaIndicataKt { get; init; }
    public double VelocitaSuoloKt { get; init; }
    public double VariometroFpm { get; init; }

    public double FattoreCarico { get; init; }

    public double Mach { get; init; }
    public bool Stallo { get; init; }
    public bool Sovravelocita { get; init; }

    public double PruaVera { get; init; }
    public double PruaMagnetica { get; init; }
    public double Rollio { get; init; }
    public double Beccheggio { get; init; }

    public double Latitudine { get; init; }
    public double Longitudine { get; init; }

    public double VariometroContattoFpm { get; init; }
    public double FattoreCaricoContatto { get; init; }

    public double VisibilitaM { get; init; }
    public double CeilingFt { get; init; }

    public double VentoDirezione { get; init; }
    public double VentoKt { get; init; }

    public double ZfwKg { get; init; }
    public double CarburanteKg { get; init; }

    public string NomeAereo { get; init; } = "";

    /// <summary>
    /// Both arrays default to empty, so a sample built without them reports no engines instead of
    /// holding null.
    /// </summary>
    public double[] N1 { get; init; } = Array.Empty<double>();
    public double[] GiriElica { get; init; } = Array.Empty<double>();

    public Luogo Luogo { get; init; }
    public string Rete { get; init; } = "";

    /// <summary>
    /// Returns 0 when indice is at or past the end of N1; for example, with two entries, indice 3
    /// yields 0.
    /// </summary>
    public double N1Motore(int indice)
    {
        if (indice >= N1.Length)
        {
            return 0;
        }
        return N1[indice];
    }
    /// <summary>
    /// Same bound rule as N1Motore, applied to GiriElica.
    /// </summary>
    public double GiriMotore(int indice)
    {
        if (indice >= GiriElica.Length)
        {
            return 0;
        }
        return GiriElica[indice];
    }

}
