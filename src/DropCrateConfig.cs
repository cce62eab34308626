/*
 * Declares the plugin's settings as BepInEx config entries and binds each one to a section, key,
 * default and description in Init. Init has to run before any entry's Value is read, because every
 * field stays null until then. The controller reads CrateWidth, CrateHeight, CrateScale,
 * EnableBeaconLight, AutoDestroyWhenEmpty, ShowMapPin and ShowItemCountInPin directly through
 * Value. Entries bound with an AcceptableValueRange are limited by BepInEx to that range, while
 * the boolean entries carry only a description.
 */
using BepInEx.Configuration;

namespace DropCrate
{
    public static class DropCrateConfig
    {
        /// <summary>
        /// The fields are static and read through Value at each use, so every crate sees the same
        /// current setting.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> ScanIntervalSeconds;
        public static ConfigEntry<float> ScanRadius;
        public static ConfigEntry<int> ClusterItemThreshold;
        public static ConfigEntry<float> ClusterRadius;
        public static ConfigEntry<float> PlayerDropGracePeriodSeconds;
        public static ConfigEntry<bool> RespectWards;
        public static ConfigEntry<int> CrateWidth;
        public static ConfigEntry<int> CrateHeight;
        public static ConfigEntry<bool> SweepIntoExistingCrates;
        public static ConfigEntry<bool> AutoDestroyWhenEmpty;
        public static ConfigEntry<bool> EnableBeaconLight;
        public static ConfigEntry<float> CrateScale;
        public static ConfigEntry<bool> ShowMapPin;
        public static ConfigEntry<bool> ShowItemCountInPin;
        public static ConfigEntry<bool> PlaySoundOnSweep;
        public static ConfigEntry<bool> PlayVfxOnSweep;

        /// <summary>
        /// Each Bind call reads the stored value for its section and key from the file, or writes
        /// the default given here when the key is new.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("1 - General", "Enabled", true, "Enable or disable DropCrate ground item consolidation to prevent FPS lag.");
            // The scan interval is limited to 1–30 seconds, and the scan radius on the next line
            // to 10–120 metres.
            ScanIntervalSeconds = config.Bind("1 - General", "ScanIntervalSeconds", 3f, new ConfigDescription("How frequently (in seconds) the area around the player is scanned for ground items.", new AcceptableValueRange<float>(1f, 30f)));
            ScanRadius = config.Bind("1 - General", "ScanRadius", 50f, new ConfigDescription("Maximum distance (in meters) around the local player to look for loose items.", new AcceptableValueRange<float>(10f, 120f)));
            // The threshold range is 3 to 100 items, and the cluster radius on the next line is 3
            // to 30 metres.
            ClusterItemThreshold = config.Bind("1 - General", "ClusterItemThreshold", 10, new ConfigDescription("Minimum number of loose items in a cluster required to condense them into a temporary Drop Crate.", new AcceptableValueRange<int>(3, 100)));
            ClusterRadius = config.Bind("1 - General", "ClusterRadius", 10f, new ConfigDescription("Maximum distance (in meters) between items to be grouped into the same cluster.", new AcceptableValueRange<float>(3f, 30f)));
            // The range starts at 0, so a grace period of zero is accepted.
            PlayerDropGracePeriodSeconds = config.Bind("1 - General", "PlayerDropGracePeriodSeconds", 6f, new ConfigDescription("Grace period (in seconds) for items manually dropped by players before they can be swept. Prevents accidental scooping during player trades.", new AcceptableValueRange<float>(0f, 60f)));
            RespectWards = config.Bind("1 - General", "RespectWards", false, "If true, items inside active ward protection fields will NOT be swept into crates.");

            // Width and height together fix the slot count. It runs from 4×3 = 12 up to 10×10 =
            // 100, with a default of 8×6 = 48. PresizeContainer copies both values into the
            // container and its inventory.
            CrateWidth = config.Bind("2 - Crate Settings", "CrateWidth", 8, new ConfigDescription("Container inventory width (columns).", new AcceptableValueRange<int>(4, 10)));
            CrateHeight = config.Bind("2 - Crate Settings", "CrateHeight", 6, new ConfigDescription("Container inventory height (rows). Default 6 (8x6 = 48 slots).", new AcceptableValueRange<int>(3, 10)));
            SweepIntoExistingCrates = config.Bind("2 - Crate Settings", "SweepIntoExistingCrates", true, "If new loose items drop near an existing un-filled Drop Crate, automatically pull them into it.");
            AutoDestroyWhenEmpty = config.Bind("2 - Crate Settings", "AutoDestroyWhenEmpty", true, "Automatically destroy the crate and remove its map pin once completely emptied.");
            EnableBeaconLight = config.Bind("2 - Crate Settings", "EnableBeaconLight", true, "Add a warm glowing beacon point-light to the crate so it stands out in grass and darkness.");
            // The 0.5 floor of this range is repeated by Mathf.Max in the controller, which scales
            // the crate model and its box collider by this factor.
            CrateScale = config.Bind("2 - Crate Settings", "CrateScale", 1.0f, new ConfigDescription("Visual scale factor for the recovery crate model.", new AcceptableValueRange<float>(0.5f, 2.5f)));

            ShowMapPin = config.Bind("3 - Map Pin", "ShowMapPin", true, "Show a map and mini-map pin for every active Drop Crate.");
            // This affects only the pin label; the container name shows the count whenever it is
            // above zero, whatever this setting says.
            ShowItemCountInPin = config.Bind("3 - Map Pin", "ShowItemCountInPin", true, "Show item count in the map pin hover text (e.g. 'Drop Crate (24 items)').");

            PlaySoundOnSweep = config.Bind("4 - Sound & VFX", "PlaySoundOnSweep", true, "Play a chest / salvage sound when loose items are swept into a crate.");
            PlayVfxOnSweep = config.Bind("4 - Sound & VFX", "PlayVfxOnSweep", true, "Spawn a subtle poof / particle effect at the crate when items are swept.");
        }
    }
}
