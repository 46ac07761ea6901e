namespace NorraTia.Domain.Enums
{
    /// <summary>
    /// Historical era classification for pre-built model railroad stock.
    /// </summary>
    public enum InventoryEra
    {
        /// <summary>Early trains and proto-steam engines (1738 - 1840).</summary>
        Pioneer = 0,

        /// <summary>Early track conflicts and military rail logistics (1861 - 1865).</summary>
        CivilWar = 1,

        /// <summary>Coal-fired heavy mainline steam era (1880 - 1945).</summary>
        GoldenAge = 2,

        /// <summary>High-wheeler, standard steam, and narrow gauge steam (1820 - 1955).</summary>
        Steam = 3,

        /// <summary>Dieselization, locomotive swaps, and prime movers (1939 - 1960).</summary>
        Transition = 4,

        /// <summary>Early diesel road switchers and F-units (1939 - 1965).</summary>
        EarlyDiesel = 5,

        /// <summary>GE/EMD Dash-9 and AC traction locomotives (1960 - 2016).</summary>
        Modern = 6,

        /// <summary>Railcar shuttles and PTC-equipped assets (2016 - 2025).</summary>
        Contemporary = 7,

        /// <summary>Battery electric motive power (2025 - beyond).</summary>
        Future = 8
    }
}
