namespace ValheimAnno
{
    /// <summary>
    /// A unit's work. The int values are stored in ZDOs (anno_job, 0 = none) and in saved layouts;
    /// Walker must stay 7.
    /// </summary>
    public enum Job
    {
        None = 0,
        Holz = 1,
        Stein = 2,
        Sammeln = 3,
        Jagd = 4,
        Farm = 5,
        Station = 6,
        Walker = 7,
        Archer = 8,
        Soldier = 9,
        ArcherDef = 10,
        SoldierDef = 11,
        Store = 12,
        Market = 13,
        Storage = 14,
        Castle = 15,
    }

    /// <summary>A kind of building. The int values are stored in ZDOs (anno_bld, 0 = none) and in saved layouts.</summary>
    public enum BType
    {
        None = 0,
        Lager = 1,
        Huette = 2,
        Haus = 3,
        Langhaus = 4,
        Holzfaeller = 5,
        Steinmetz = 6,
        Sammler = 7,
        Jaeger = 8,
        Farm = 9,
        Fischer = 10,
        Koehlerei = 11,
        Muehle = 12,
        Baeckerei = 13,
        Raeucherei = 14,
        Imkerei = 15,
        Metbrauerei = 16,
        Waffenschmiede = 17,
        Markt = 18,
        Laden = 19,
        Speicher = 20,
        Burg = 21,
        Skaldenfeuer = 22,
        Kaserne = 23,
        Wachturm = 24,
        Spaeherhuette = 25,
        Hafen = 26,
        Werft = 27,
    }
}
