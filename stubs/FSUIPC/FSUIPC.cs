// Stand-in for the FSUIPC client library, which talks to a running flight simulator and is served
// by no registry here. No simulator runs on these machines: opening the connection fails as it does
// when no simulator is running, and the airports database has no scenery to scan. Only the members
// that VALREFEN calls are here.
namespace FSUIPC;

/// <summary>Raised when the simulator cannot be reached.</summary>
public sealed class FSUIPCException(string message) : Exception(message);

/// <summary>A value at an address of the simulator's memory, read and written in a named group.</summary>
public sealed class Offset<T>
{
    // Nothing is read from or written to a simulator here, so the address and group are not kept.
    public Offset(string group, int address, bool writable = false) { }

    public Offset(string group, int address, int length, bool writable = false) { }

    public T Value { get; set; } = default!;
}

/// <summary>The connection to the simulator: never open here, since no simulator runs.</summary>
public static class FSUIPCConnection
{
    public static bool IsOpen { get; private set; }

    public static void Open() =>
        throw new FSUIPCException("FSUIPC: no flight simulator is running.");

    public static void Close() => IsOpen = false;

    public static void Process(string group)
    {
        if (!IsOpen)
            throw new FSUIPCException("FSUIPC: the connection is not open.");
    }

    public static PayloadServices PayloadServices { get; } = new();

    public static FlightSimVersion FlightSimVersionConnected { get; } = new();

    public static AirportsDatabase AirportsDatabase { get; } = new();
}

public sealed class PayloadServices
{
    public double FuelWeightKgs { get; private set; }

    public void RefreshData()
    {
        if (!FSUIPCConnection.IsOpen)
            throw new FSUIPCException("FSUIPC: the connection is not open.");
    }
}

public enum FlightSim { Any }

public sealed class FlightSimVersion
{
    public FlightSim Simulator => FlightSim.Any;
}

/// <summary>Latitude from the simulator's 64-bit units.</summary>
public readonly struct FsLatitude(long raw)
{
    public double DecimalDegrees => raw * 90.0 / (10001750.0 * 65536.0 * 65536.0);
}

/// <summary>Longitude from the simulator's 64-bit units.</summary>
public readonly struct FsLongitude(long raw)
{
    public double DecimalDegrees => raw * 360.0 / (65536.0 * 65536.0 * 65536.0 * 65536.0);
}

public enum AirportComponents { All }

/// <summary>The airports database, built from the simulator's scenery into a folder of files.</summary>
public sealed class AirportsDatabase
{
    public string MakeRunwaysFolder { get; set; } = "";

    public bool DatabaseFilesExist =>
        Directory.Exists(MakeRunwaysFolder) && Directory.EnumerateFiles(MakeRunwaysFolder).Any();

    /// <summary>Without a simulator there is no newer scenery than the files already there.</summary>
    public bool DatabaseUpToDate => DatabaseFilesExist;

    public bool IsLoaded { get; private set; }

    public Task RebuildDatabaseAsync(IProgress<string> progress)
    {
        progress.Report("No flight simulator scenery to scan.");
        return Task.CompletedTask;
    }

    public void Load() => IsLoaded = DatabaseFilesExist;

    public AirportsList Airports { get; } = new();
}

public sealed class AirportsList
{
    /// <summary>Null: no simulator gives the aircraft's position.</summary>
    public PlayerLocation? GetPlayerLocation(AirportComponents components) => null;
}

public sealed class PlayerLocation
{
    public Airport? Airport { get; init; }
    public Runway? Runway { get; init; }
    public Gate? Gate { get; init; }
}

public sealed class Airport
{
    public string ICAO { get; init; } = "";
}

public sealed class Runway
{
    public string ID { get; init; } = "";
    public double LengthMetres { get; init; }
}

public sealed class Gate
{
    public string Number { get; init; } = "";
}
