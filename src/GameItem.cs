namespace Garrinia
{
    /// <summary>Una entrada del catálogo de juegos conocidos.</summary>
    internal class GameDef
    {
        public string Id, Name, Platform, AppId;
        /// <summary>
        /// Alternative titles separated by '|', matched by Games.DefByName.
        /// </summary>
        public string Aliases;
        public string Accent, Glyph, Tagline, Genre;
        public string ExeHint, CfgHint;
        public int BaseFps;
        public bool Featured;
    }

    /// <summary>Un juego detectado en este equipo.</summary>
    internal class GameItem
    {
        /// <summary>
        /// Null for games outside the catalog.
        /// </summary>
        public GameDef Def;
        public string Id, Name, Platform, Path, Exe, CfgPath;
        public string Accent, Glyph, Tagline, Genre;
        public long SizeMb;
        public string SizeText;
        public bool Featured, Custom;
        public int FpsLow, FpsHigh;
    }
}
