namespace IXVIRO.GameWorld
{
    /// <summary>
    /// Possible main game modes, determining cities, goals, AI and more.
    /// </summary>
    public enum GameMode
    {
        /// <summary>
        /// Invalid mode (used for checking/setting mode)
        /// </summary>
        None = 0b0000,
        /// <summary>
        /// Campaign mode where cities are predefined, picking a series of goals and segmentation depends on AI projects.
        /// </summary>
        Classic = 0b0001,
        /// <summary>
        /// Discovery mode, where cities are discovered as creating routes and tasks instead of starting. Goals mimic it.
        /// </summary>
        Discover = 0b0010,
        /// <summary>
        /// Sandbox mode, similar to Discover but has an unlimited start. The region isn't centered either, opting for an
        /// always unfinished map instead. Goals are the same as Discover.
        /// </summary>
        Sandbox = 3,
        /// <summary>
        /// Modded version of Discover, where the company is chosen by the modder, being able to restrict other companies.
        /// </summary>
        Mod = 4,
        /// <summary>
        /// Tutorial game, where stats stay on the lifetime statistics.
        /// </summary>
        Tutorial = 5
    }
}
