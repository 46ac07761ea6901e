namespace NorraTia.Domain.Enums;
/// <summary>
/// Defines external archive and library API sources supported by the Coordinates system.
/// </summary>
public enum ExternalArchiveSource
{
    /// <summary>
    /// Starts at 1, so 0 is not a valid source. Each number names one archive.
    /// </summary>
    LibraryOfCongress = 1,
    ChroniclingAmerica = 2,
    Europeana = 3,
    Gallica = 4,
    Trove = 5,
    DPLA = 6,
    WikimediaCommons = 7,
    InternetArchive = 8,
    DBMuseum = 9,
    NationalRailwayMuseum = 10,
    BritishLibrary = 11,
    LibraryArchivesCanada = 12,
    Dpla = 13
}
