/*
 * Registers a BepInEx plugin that, in Start, binds one config entry per fix and then applies each
 * enabled fix only when the plugin it targets is loaded. Every fix writes one log line saying it
 * was applied, skipped, disabled or failed. Most fixes go through Run, which finds the target
 * plugin in the chainloader and hands that plugin's assembly to the fix's Apply method. A few
 * fixes patch game types directly with Harmony. Awake must run first, because Start, Run and Patch
 * all use the Log and Harmony it sets. The lower half holds IL-matching helpers for transpilers in
 * other classes, and Patch, which counts rewritten call sites through Hits and removes a
 * transpiler that matched too few.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValsaNor
{
    /// <summary>
    /// The Jotunn dependency is hard, so BepInEx loads this plugin only with Jotunn present.
    /// SynchronizationMode and the IsAdminOnly flag on ServerBonusTreePoints further down are
    /// Jotunn's config-sync settings.
    /// </summary>
    [BepInPlugin(Guid, "ValsaNor", Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id. Patch passes it to Unpatch, so only transpilers owned by
        /// this plugin are removed.
        /// </summary>
        public const string Guid = "lynx.modfixes";
        public const string Version = "1.12.15";

        /// <summary>
        /// Static so the fix classes can log, patch and reach the plugin without holding a
        /// reference; all three are set in Awake.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Harmony;
        internal static Plugin Instance;
        /// <summary>
        /// Per-target count of call sites a transpiler rewrote. Patch zeroes the entry before
        /// patching and reads it afterwards, so each transpiler must add one to Hits[original] for
        /// every site it changes.
        /// </summary>
        internal static readonly Dictionary<MethodBase, int> Hits =
            new Dictionary<MethodBase, int>();
        /// <summary>
        /// Keys into Chainloader.PluginInfos. A fix that names one of these GUIDs runs only if the
        /// plugin with that GUID is loaded.
        /// </summary>
        public const string TrueFlightGuid = "com.valheimcrewman.dynamicaimpoint";
        public const string KvistGuid = "com.ryan.greydwarfsorter";
        public const string PovGuid = "treextr.pathofvalheiman";
        public const string SmbGuid = "vapok.mods.shieldmebruh";
        public const string DrawersGuid = "com.rossdwest.itemdrawers";
        public const string GlidersGuid = "Yggdrah.ValheimGliders";
        public const string XPortalGuid = "vapok.mods.xportalnetworks";
        public const string SeneaLGuid = "seneaL.valheim.ui";
        public const string ForgeGuid = "wire.valheim.forgeofgoodtential";

        /// <summary>
        /// Unity calls Awake before Start, so Log, Harmony and Instance are set before any fix is
        /// bound or applied.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Harmony = new Harmony(Guid);
            Instance = this;
        }

        /// <summary>
        /// Each block binds its entry first, so the entry appears in the config file even when the
        /// fix is skipped, and only then applies the fix. Blocks that also need PovGuid besides
        /// their own target check it here and pass enabled as true to Run, so the 'disabled in
        /// config' line is written here instead of inside Run.
        /// </summary>
        void Start()
        {
            var drawers = Config.Bind("Kvist", "RespectItemDrawers", true,
                "Kvist only puts an item in an ItemDrawers drawer assigned to " +
                "that exact item; never into unassigned drawers or with non-stackables.");
            var coal = Config.Bind("Kvist", "HandPickedKilnsRespectCoalStock", true,
                "A hand-picked Kilns task stops once coal reaches the nest's coal " +
                "stock setting.");
            var noHugin = Config.Bind("PathOfValheiman", "NoHuginOverlay", true,
                "Remove the blue screen overlay while Hugin's Flight is active.");
            var offhand = Config.Bind("ShieldMeBruh", "OffhandWeapon", true,
                "Shift + middle-click marks a one-handed weapon as the off-hand item " +
                "ShieldMeBruh re-equips.");
            // Only the bool is kept, read once at startup, so editing these two entries while the
            // game runs has no effect until the next start. They are set before ApplyDrawers runs,
            // and they are set even when KvistGuid is not loaded.
            KvistFixes.drawersFirst = Config.Bind("Kvist", "DrawersFirst", true,
                "A drawer labelled for an item's category and assigned to that exact item " +
                "is filled before any other chest of the category.").Value;
            KvistFixes.keepBonuses = Config.Bind("Kvist", "KeepPovBonusesOutOfDrawers", true,
                "Kvist never puts meads, food or oils carrying PoV bonuses (brewing/cooking " +
                "potency, aged mead) into an ItemDrawers drawer: a drawer keeps only the " +
                "item type and count, so those bonuses would be lost. They go to a normal " +
                "chest instead.").Value;
            // Passing the entry's Value lets Run log 'disabled in config' itself, so each fix ends
            // up with exactly one log line.
            Run("Kvist: drawers", drawers.Value, KvistGuid, KvistFixes.ApplyDrawers);
            Run("Kvist: coal stock", coal.Value, KvistGuid, KvistFixes.ApplyCoal);
            var reserve = Config.Bind("Kvist", "SeedReserveCoversEverything", true,
                "Kvist's Seed reserve (K window number) also keeps that many of every food " +
                "from being fed to animals, and keeps that many of anything he plants with " +
                "from going into smelters, ovens, fermenters, drying racks or cooking. When " +
                "feeding, he uses the food you have most of first.");
            Run("Kvist: reserves", reserve.Value, KvistGuid, KvistReserveFix.Apply);
            var raidLog = Config.Bind("Kvist", "RaidLoggedOnce", true,
                "Kvist writes 'Raid started' to the log every time the game re-confirms a " +
                "raid (about 50 times a second for the whole raid). Log it once per raid instead.");
            Run("Kvist: raid log spam", raidLog.Value, KvistGuid, KvistRaidLogFix.Apply);
            var scans = Config.Bind("Kvist", "NoWorldWideScans", true,
                "Every Kvist searched every object in the loaded world for snow piles every 10 s " +
                "(and for doors when stuck). On a big base that search takes ~250 ms, so several " +
                "Kvists froze the game every few seconds. Search only the game's networked " +
                "objects instead, shared between all Kvists.");
            Run("Kvist: no world-wide scans", scans.Value, KvistGuid, KvistScanFix.Apply);
            var resort = Config.Bind("Kvist", "FastResortCheck", true,
                "Every 10 s each Kvist checks all labelled chests for stacks to re-sort. For " +
                "every part-stack it recounted that item in every nearby chest of the same " +
                "label, item by item, so a base with many full chests froze for 300-500 ms " +
                "per check. Each chest's contents are now counted once per check. Same " +
                "result, same choices.");
            Run("Kvist: fast re-sort check", resort.Value, KvistGuid, KvistResortFix.Apply);
            var spaces = Config.Bind("Kvist", "FastPlantingSpots", true,
                "Whenever a farming Kvist picks his next planting spot, Kvist checked every free " +
                "soil cell against every plant and crop loaded around the base, building each " +
                "crop's name as a new string every time. On a big field that froze the game for " +
                "250-650 ms about every 12 s. Each spot is now checked only against the plants " +
                "and crops near it, with the same distances. Same result, same spots.");
            Run("Kvist: fast planting spot check", spaces.Value, KvistGuid, KvistSpaceFix.Apply);
            var povCat = Config.Bind("Kvist", "PathOfValheimanCategories", true,
                "Kvist sorts PoV items into their own categories (maps, Halls rooms, Runic Anvil " +
                "stock = glyphs + alloys + azurite and divine azurite dust, Runic Chest = " +
                "exactly the runes the chest holds, scrolls and other runes, essences and brands, " +
                "skill gems, jewels and sigils), PoV ores and azurite into Ore & Coal, corrupted " +
                "azurite dust into Metals & Parts, rune chisels into Tools. Added on top of " +
                "categories.yaml; categories with the same id in the file win.");
            // Unlike Run, this chain also requires PovGuid. For example, with the entry on but
            // PovGuid absent, the line reads 'PoV not installed, skipped' and Run is never called.
            if (!povCat.Value)
                Log.LogInfo("Kvist: PoV categories: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("Kvist: PoV categories: PoV not installed, skipped");
            else Run("Kvist: PoV categories", true, KvistGuid, KvistPovCategories.Apply);
            var povStores = Config.Bind("Kvist", "FillRunicAnvilAndChest", true,
                "A Runic Anvil or Runic Chest labelled for Kvist gets its deliveries put into " +
                "its PoV stock (what the anvil/chest window shows) instead of its plain " +
                "inventory. Only items the anvil or chest accepts are delivered there.");
            if (!povStores.Value)
                Log.LogInfo("Kvist: Runic Anvil/Chest stock: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("Kvist: Runic Anvil/Chest stock: PoV not installed, skipped");
            else Run("Kvist: Runic Anvil/Chest stock", true, KvistGuid, KvistPovStores.Apply);

            Run("PoV: Hugin overlay", noHugin.Value, PovGuid, HuginFix.Apply);
            Run("ShieldMeBruh: off-hand weapon", offhand.Value, SmbGuid, SmbFix.Apply);
            var throwGuard = Config.Bind("ShieldMeBruh", "KeepOffhandDuringThrows", true,
                "A thrown weapon (PoV's Throw the Axe, spears) is briefly unequipped by the game; " +
                "ShieldMeBruh takes that as sheathing and unequips your off-hand too. Skip that " +
                "during throws so the off-hand weapon is never moved mid-throw.");
            Run("ShieldMeBruh: keep off-hand during throws", throwGuard.Value, SmbGuid, SmbThrowFix.Apply);
            var follow = Config.Bind("ShieldMeBruh", "MarkFollowsItem", true,
                "ShieldMeBruh remembers the off-hand item by its bag slot, so the mark falls " +
                "off when another mod moves the item (PoV/SeneaL equipment rows, tool swaps). " +
                "Keep the mark on the same item wherever it moves; middle-clicking it off still " +
                "removes it.");
            Run("ShieldMeBruh: mark follows the item", follow.Value, SmbGuid, SmbFollowFix.Apply);
            // A string entry, not a bool. An empty or whitespace-only value acts as the off switch
            // in the check below.
            var gliderCold = Config.Bind("ValheimGliders", "FrostResistantGliders",
                "Glider_BackPack_Ygg",
                "Gliders (prefab names, comma-separated) that get Frost: Resistant, which " +
                "stops Freezing like the Wolf cape. Glider_BackPack_Ygg is the Wolf Crystal " +
                "Glider Bag. Empty = off.");
            // This fix patches the game's own ObjectDB and Player types rather than the target
            // plugin's assembly, so it skips Run. It only checks that GlidersGuid is loaded, then
            // patches directly.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GlidersGuid))
                Log.LogInfo("Gliders: wolf glider cold: mod not installed, skipped");
            else if (string.IsNullOrWhiteSpace(gliderCold.Value))
                Log.LogInfo("Gliders: wolf glider cold: disabled in config");
            else
            {
                // Trim removes spaces only around the whole string; splitting the comma-separated
                // names is left to GliderFix.
                GliderFix.Setting = gliderCold.Value.Trim();
                try
                {
                    // Priority.Last puts this postfix after other postfixes on ObjectDB.Awake. The
                    // second hook on Player.OnSpawned calls the same Apply, so it runs again each
                    // time either method fires.
                    Harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                        postfix: new HarmonyMethod(typeof(GliderFix), "Apply") { priority = Priority.Last });
                    Harmony.Patch(AccessTools.Method(typeof(Player), "OnSpawned"),
                        postfix: new HarmonyMethod(typeof(GliderFix), "Apply"));
                    Log.LogInfo("Gliders: wolf glider cold: hooked (items are changed once the " +
                                "game's item list loads)");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Gliders: wolf glider cold: NOT applied (" + e.Message + ")");
                }
            }

            // Vanilla fixes need no other plugin, so they patch game types directly and catch
            // their own failures instead of going through Run.
            var cart = Config.Bind("Vanilla", "CartsRemovableWithHammer", true,
                "Carts can be dismantled with the hammer like a build piece (workbench " +
                "nearby, cart must be empty), returning their materials.");
            if (!cart.Value) Log.LogInfo("Carts: hammer removal: disabled in config");
            else
                try
                {
                    // The ?? throw turns a method that AccessTools cannot find into an exception
                    // with a readable message. The catch below then logs it as 'NOT applied'
                    // instead of letting it end Start.
                    Harmony.Patch(AccessTools.Method(typeof(Vagon), "Awake")
                            ?? throw new Exception("Vagon.Awake missing"),
                        postfix: new HarmonyMethod(typeof(CartFix), "Removable"));
                    Log.LogInfo("Carts: hammer removal: applied");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Carts: hammer removal: NOT applied (" + e.Message + ")");
                }

            var eggs = Config.Bind("Vanilla", "EggsNeedNoRoof", true,
                "Eggs only need warmth to hatch, not a roof overhead.");
            if (!eggs.Value) Log.LogInfo("Eggs: no roof needed: disabled in config");
            else
                try
                {
                    // A prefix, unlike the cart fix's postfix: EggFix.NoRoof runs before
                    // EggGrow.Start.
                    Harmony.Patch(AccessTools.Method(typeof(EggGrow), "Start")
                            ?? throw new Exception("EggGrow.Start missing"),
                        prefix: new HarmonyMethod(typeof(EggFix), "NoRoof"));
                    Log.LogInfo("Eggs: no roof needed: applied");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Eggs: no roof needed: NOT applied (" + e.Message + ")");
                }

            var drawerIgnore = Config.Bind("ItemDrawers", "IgnorePlacedItems", true,
                "Drawer auto-pickup leaves items that were placed as build pieces alone " +
                "(e.g. ValheimCuisine's Keg Hammer food), instead of vacuuming them up as " +
                "if they were dropped.");
            // Run passes the assembly of the plugin behind DrawersGuid to DrawerPickupFix.Apply,
            // not this plugin's own assembly.
            Run("ItemDrawers: ignore placed items", drawerIgnore.Value, DrawersGuid,
                DrawerPickupFix.Apply);

            // No config entry: the command is added whenever PovGuid is loaded.
            Run("PoV: lynx_removegraves command", true, PovGuid, GraveCommand.Apply);

            // Called directly, with no config entry, no plugin check and no try/catch around them
            // here.
            PickableCommand.Apply();
            SpikeProfiler.Apply();

            var portalCrate = Config.Bind("PathOfValheiman", "PortalCrateWithStationlessPortals", true,
                "When a mod (e.g. BottleShips) removes the portals' build station, PoV's " +
                "Portal crate still treats the workbench as their station: dismantled near a " +
                "workbench = normal (e.g. the bottle back), away from one = packed crate with " +
                "its tag.");
            // A plain Run: only the plugin behind PovGuid has to be loaded.
            Run("PoV: Portal crate for station-less portals", portalCrate.Value, PovGuid,
                PortalCrateFix.Apply);

            var portalCrateNet = Config.Bind("XPortalNetworks", "PortalCrateKeepsNetworkSettings", true,
                "A portal packed into PoV's Portal crate keeps its XPortalNetworks name, " +
                "destination, colour, network owner and private flag when set back up, and " +
                "portals that targeted it are relinked.");
            // Needs both plugins: PovGuid is checked here, and XPortalGuid inside Run, whose
            // assembly is the one passed to XPortalCrateFix.Apply.
            if (!portalCrateNet.Value) Log.LogInfo("XPortalNetworks: Portal crate settings: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("XPortalNetworks: Portal crate settings: PoV not installed, skipped");
            else Run("XPortalNetworks: Portal crate settings", true, XPortalGuid, XPortalCrateFix.Apply);

            var cratePunch = Config.Bind("PathOfValheiman", "NoPunchAfterCratePlacement", true,
                "After setting up a portal or ship from a PoV crate, ignore attacks for half " +
                "a second so the same click doesn't punch the new piece.");
            Run("PoV: no punch after crate placement", cratePunch.Value, PovGuid,
                CratePunchFix.Apply);

            var anySoil = Config.Bind("Kvist", "PlantAnyBiomeWithAnySoil", true,
                "While the player whose game runs Kvist has PoV's Any Soil, Kvist plants crops " +
                "and saplings outside their usual biome, and those plants are marked like " +
                "hand-planted Any Soil plants.");
            // Same two-plugin pattern: PovGuid is checked here, and Run then requires KvistGuid
            // and passes Kvist's assembly to AnySoilFix.Apply.
            if (!anySoil.Value) Log.LogInfo("Kvist: Any Soil planting: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("Kvist: Any Soil planting: PoV not installed, skipped");
            else Run("Kvist: Any Soil planting", true, KvistGuid, AnySoilFix.Apply);

            var treasurePin = Config.Bind("PathOfValheiman", "TreasureMapPinsChest", true,
                "Reading a PoV treasure map also puts a pin on your map at its buried chest, " +
                "instead of leaving you to match the scrap's coastline by eye.");
            // Only PovGuid is required; Run hands that plugin's assembly to TreasurePinFix.Apply.
            Run("PoV: treasure map pins", treasurePin.Value, PovGuid, TreasurePinFix.Apply);

            var panelWindows = Config.Bind("SeneaLUI", "ShowPovCraftPanelWindows", true,
                "While a PoV window that lives in the crafting panel is open (Halls merchant " +
                "shop, Book of the Halls, Runic Anvil), SeneaL UI steps its crafting view aside " +
                "and shows that window, the same way it does for other mods' crafting tabs.");
            // PovGuid is checked here; Run hands SeneaLGuid's assembly to the fix, so both plugins
            // must be loaded.
            if (!panelWindows.Value) Log.LogInfo("SeneaL UI: PoV crafting-panel windows: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("SeneaL UI: PoV crafting-panel windows: PoV not installed, skipped");
            else Run("SeneaL UI: PoV crafting-panel windows", true, SeneaLGuid, SeneaLPovWindowsFix.Apply);

            var lanternCell = Config.Bind("SeneaLUI", "ShowPovBeltLanternCell", true,
                "SeneaL UI draws PoV's Belt Lantern cell (Craft mastery: Belt Lantern) on the " +
                "equipment doll next to the trinket cells, so a worn Dvergr lantern can be seen " +
                "and taken off again. Without it the lantern disappears into a cell SeneaL never " +
                "draws.");
            // Same pattern as the block above: PoV must be present, and the fix receives
            // SeneaLGuid's assembly.
            if (!lanternCell.Value) Log.LogInfo("SeneaL UI: PoV belt lantern cell: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("SeneaL UI: PoV belt lantern cell: PoV not installed, skipped");
            else Run("SeneaL UI: PoV belt lantern cell", true, SeneaLGuid, SeneaLLanternFix.Apply);

            var cellCheck = Config.Bind("SeneaLUI", "PovCellsCheckItems", true,
                "Dropping an item on one of PoV's base equipment cells in SeneaL UI (Utility " +
                "cell, belt, quiver…) asks PoV whether that cell takes the item, as SeneaL " +
                "already does for PoV's extra cells. Without it a Megingjord can be dropped in " +
                "the Utility cell, where PoV ignores it.");
            // Same pattern again: PovGuid is checked here, and the patch targets the assembly of
            // SeneaLGuid.
            if (!cellCheck.Value) Log.LogInfo("SeneaL UI: PoV cell item check: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("SeneaL UI: PoV cell item check: PoV not installed, skipped");
            else Run("SeneaL UI: PoV cell item check", true, SeneaLGuid, SeneaLCellCheckFix.Apply);

            var lockFix = Config.Bind("SeneaLUI", "LockedSlotsSurviveRestart", true,
                "SeneaL UI saves your locked inventory slots with the character, but while PoV's " +
                "equipment rows own the inventory it never reads them back at login, so every " +
                "lock was gone after a restart. LMF reads them back once the character has loaded.");
            // Unlike the SeneaL UI blocks above, this one does not check PovGuid; it only needs
            // SeneaLGuid loaded.
            if (!lockFix.Value) Log.LogInfo("SeneaL UI: locked slots after restart: disabled in config");
            else Run("SeneaL UI: locked slots after restart", true, SeneaLGuid, SeneaLLocksFix.Apply);

            var beltTags = Config.Bind("PathOfValheiman", "ModdedBeltsTakeBeltProperties", true,
                "Belts from other mods that PoV already wears in its Belt cell (e.g. Warfare's " +
                "Ymir's Belt) also get PoV's 'belt' item tag, so runes and enchants can roll " +
                "belt properties on them instead of saying 'No property fits this item'.");
            // Only PovGuid is required; PovBeltTagFix.Apply receives that plugin's assembly.
            Run("PoV: modded belt properties", beltTags.Value, PovGuid, PovBeltTagFix.Apply);

            // The same food cooked with different bonuses (nourishment,
            // duration) stacks anyway: the stack takes the count-weighted
            // average of both. Fresh Kitchen food merges with non-fresh food
            // only when the same cook made both, and then keeps Fresh Kitchen.
            var foodMerge = Config.Bind("PathOfValheiman", "MergeCookedFoodStacks", true,
                "The same food cooked with different PoV cooking bonuses (nourishment, " +
                "duration) stacks anyway; the stack takes the count-weighted average of both. " +
                "Fresh Kitchen food merges with non-fresh food only when the same cook made " +
                "both, and the merged stack keeps Fresh Kitchen.");
            // Only PovGuid is required; FoodMergeFix.Apply receives that plugin's assembly.
            Run("PoV: merge cooked food stacks", foodMerge.Value, PovGuid, FoodMergeFix.Apply);

            var dungeonVeg = Config.Bind("PathOfValheiman", "DungeonVegvisirsMarkHalls", true,
                "Boss vegvisirs inside dungeons (the Queen's, in infested mines) also mark that " +
                "biome's Halls of Oaths, like outdoor ones do. Without it the Oath of Mist can " +
                "never be marked by a vegvisir.");
            // Only PovGuid is required; DungeonVegvisirFix.Apply receives that plugin's assembly.
            Run("PoV: dungeon vegvisirs mark halls", dungeonVeg.Value, PovGuid,
                DungeonVegvisirFix.Apply);

            var tfThrow = Config.Bind("TrueFlightCrosshair", "ShowForPovThrownWeapons", true,
                "TrueFlight Crosshair shows its aim marker while you hold a weapon PoV lets " +
                "you throw (Throw the Axe, knife throws), not only during the throw.");
            // PovGuid is checked here; Run then needs TrueFlightGuid and passes that plugin's
            // assembly to the fix.
            if (!tfThrow.Value) Log.LogInfo("TrueFlight: PoV thrown weapons: disabled in config");
            else if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid))
                Log.LogInfo("TrueFlight: PoV thrown weapons: PoV not installed, skipped");
            else Run("TrueFlight: PoV thrown weapons", true, TrueFlightGuid, TrueFlightThrowFix.Apply);

            // Extra PoV passive-tree points for named characters.
            BonusPointsFix.Entry = Config.Bind("PathOfValheiman", "BonusTreePoints",
                "", "Extra passive-tree points for named characters, e.g. 'Gunnar=15; Astrid=4'. " +
                "Each character only gets their own number (matched by character name, any " +
                "case). Works like PoV's Debug points but needs no admin rights. It is a " +
                "running total: raise it to grant more; lowering it takes points back along " +
                "with the outermost nodes they paid for, so only ever raise it.");
            // Both bonus entries are stored as ConfigEntry objects, not copied values, so
            // BonusPointsFix reads the current value each time. That is what lets a value synced
            // from the server take effect without a restart. IsAdminOnly marks this entry as
            // server-controlled for Jotunn.
            BonusPointsFix.ServerEntry = Config.Bind("PathOfValheiman", "ServerBonusTreePoints",
                "", new ConfigDescription("Same format as BonusTreePoints, but set in the " +
                "SERVER's LMF config: Jotunn sends it to every player, and changes reach " +
                "players straight away (edit the server's config file and save, or change it " +
                "in-game with the Configuration Manager as an admin). Each character gets " +
                "the higher of this and their own BonusTreePoints. Same rule: only ever raise " +
                "a number; lowering it takes points back along with the outermost nodes they " +
                "paid for. Has no effect if the server doesn't run LMF.", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Always enabled: the fix has no on/off entry, and an empty BonusTreePoints string is
            // its default.
            Run("PoV: bonus tree points", true, PovGuid, BonusPointsFix.Apply);
            // GraphicsDeviceType.Null is what Unity reports when running without graphics, as a
            // dedicated server does, so only a headless process starts the watcher.
            if (UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                try
                {
                    // Only an exception thrown while constructing the watcher is caught here; it
                    // is logged as a warning and Start carries on with the remaining fixes.
                    new ConfigFileWatcher(Config, 1000);
                    Log.LogInfo("Server: LMF config is watched; saving it sends " +
                                "ServerBonusTreePoints to players");
                }
                catch (Exception e)
                {
                    Log.LogWarning("Server: LMF config watcher NOT started (" + e.Message + ")");
                }
            }

            // No config entry: the command is registered whenever PovGuid is loaded.
            Run("PoV: lynx_povlevels command", true, PovGuid, PovLevelsCommand.Apply);

            var rename = Config.Bind("PathOfValheiman", "RenameTamedAnimals", true,
                "Tamed animals can be renamed again with the vanilla Shift+E (crouching Shift+E " +
                "stays PoV's pick-up). PoV blocks renaming entirely; companions made with the " +
                "Leader's horn keep PoV's own naming.");
            // Only PovGuid is required; RenameFix.Apply receives that plugin's assembly.
            Run("PoV: rename tamed animals", rename.Value, PovGuid, RenameFix.Apply);

            var ferment = Config.Bind("PathOfValheiman", "FermentedFoodKeepsCook", true,
                "Food that comes out of a fermenter (Valheim Cuisine's Food Fermenter) keeps " +
                "the cook's name and PoV cooking bonuses (potency, duration, Fresh Kitchen) " +
                "from the ingredient that went in. PoV only carries brewer credit through " +
                "fermenters for meads and potions.");
            // Only PovGuid is required; FermentFoodKeepsCook is applied through FermentFoodFix
            // with that plugin's assembly.
            Run("PoV: fermented food keeps cook", ferment.Value, PovGuid, FermentFoodFix.Apply);

            // Move the skill-gem board (PoV's passive tree) onto its own draggable window.
            GemBoardWindow.Key = Config.Bind("SeneaLUI", "SkillBoardKey",
                new BepInEx.Configuration.KeyboardShortcut(KeyCode.K),
                "SeneaL UI replaces PoV's equipment window, so PoV's Skills tab (the skill-gem " +
                "board) never shows. With the inventory open, this key opens PoV's own skill " +
                "board in a window of its own.");
            // (-1, -1) is the entry's 'default spot' value, as its description says; any other
            // value is a saved window position.
            GemBoardWindow.PosCfg = Config.Bind("SeneaLUI", "SkillBoardPosition",
                new Vector2(-1f, -1f),
                "Where the skill board window sits (saved when you drag it by its title area). " +
                "-1 = default spot.");
            // The default of 660 by 620 applies until the window's corner is dragged and a new
            // size is saved.
            GemBoardWindow.SizeCfg = Config.Bind("SeneaLUI", "SkillBoardSize",
                new Vector2(660f, 620f),
                "Size of the skill board window (saved when you drag its bottom-right corner).");
            // No on/off entry: the window is added only when both PovGuid and SeneaLGuid are
            // loaded. Run then looks up PovGuid again and passes PoV's assembly to
            // GemBoardWindow.Apply. When either plugin is missing, nothing is logged.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(PovGuid) &&
                BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(SeneaLGuid))
                Run("SeneaL UI: PoV skill board window", true, PovGuid, GemBoardWindow.Apply);

            var births = Config.Bind("Vanilla", "NoBirthsThroughWalls", true,
                "A newborn animal appears a short way in front of its mother; if a wall, " +
                "fence or rock is in between, it is born at the mother's spot instead, so " +
                "offspring stay inside their pen.");
            if (!births.Value) Log.LogInfo("Vanilla: births through walls: disabled in config");
            else
                try
                {
                    // BirthFix.Apply takes no assembly and returns the message that is logged, in
                    // the same way as the Apply methods called through Run.
                    Log.LogInfo("Vanilla: births through walls: " + BirthFix.Apply());
                }
                catch (Exception e)
                {
                    Log.LogWarning("Vanilla: births through walls: NOT applied (" + e.Message
                                   + ")");
                }

            var forgeKeep = Config.Bind("WiresForge", "KeepItemDataOnFailure", true,
                "When forging an item at Wire's Forge of Goodtential fails (it keeps or loses " +
                "quality), the game hands back a fresh copy of the item, and PoV only carries " +
                "affixes, sockets and brand over to an item that went UP in quality, so the " +
                "item came back bare. LMF remembers the item's saved data before every " +
                "upgrade and puts back whatever the returned item is missing. Never " +
                "overwrites anything.");
            // Run requires ForgeGuid and passes that plugin's assembly to ForgeKeepDataFix.Apply.
            Run("WiresForge: keep affixes on failed forging", forgeKeep.Value, ForgeGuid,
                ForgeKeepDataFix.Apply);
        }

        /// <summary>
        /// Shared path for most fixes. A disabled entry logs and returns. A plugin missing from
        /// PluginInfos, or listed without an instance, counts as not installed. Otherwise the fix
        /// gets the assembly that holds the target plugin's main class, and its returned string
        /// becomes the success message. For example, Run("X", true, SmbGuid, f) logs 'X: ' plus
        /// whatever f returned. An exception from the fix becomes a 'NOT applied' warning, so one
        /// failing fix does not stop the later calls in Start.
        /// </summary>
        static void Run(string name, bool enabled, string guid, Func<Assembly, string> apply)
        {
            if (!enabled) { Log.LogInfo(name + ": disabled in config"); return; }
            BepInEx.PluginInfo info;
            // A PluginInfos entry with a null Instance has no plugin object to take an assembly
            // from, so it is treated the same as a missing plugin.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(guid, out info) ||
                info.Instance == null)
            { Log.LogInfo(name + ": mod not installed, skipped"); return; }
            // info.Instance.GetType().Assembly is the target plugin's own DLL. The fix can look up
            // that plugin's types by name in it without referencing the plugin at compile time.
            try { Log.LogInfo(name + ": " + apply(info.Instance.GetType().Assembly)); }
            catch (Exception e) { Log.LogWarning(name + ": NOT applied (" + e.Message + ")"); }
        }

        // ---- shared transpiler helpers ----

        internal static bool IsLd(CodeInstruction ci)
        {
            // Matches the value-load forms only. ldloca and ldloca_s load an address, not the
            // value, so they are not counted as reads.
            return ci.opcode == OpCodes.Ldloc_0 || ci.opcode == OpCodes.Ldloc_1 ||
                   ci.opcode == OpCodes.Ldloc_2 || ci.opcode == OpCodes.Ldloc_3 ||
                   ci.opcode == OpCodes.Ldloc || ci.opcode == OpCodes.Ldloc_S;
        }

        internal static bool IsSt(CodeInstruction ci)
        {
            // The store forms only, short and long. Paired with IsLd, this lets a transpiler find
            // where a local is written and where it is read.
            return ci.opcode == OpCodes.Stloc_0 || ci.opcode == OpCodes.Stloc_1 ||
                   ci.opcode == OpCodes.Stloc_2 || ci.opcode == OpCodes.Stloc_3 ||
                   ci.opcode == OpCodes.Stloc || ci.opcode == OpCodes.Stloc_S;
        }

        /// <summary>
        /// The local slot a ldloc or stloc form uses, so a store and the loads of that local give the
        /// same number. Any other instruction, ldloca included (as in IsLd), gives -1.
        /// </summary>
        internal static int LocalIndex(CodeInstruction ci)
        {
            // Harmony's LocalIndex extension is only called on instructions that IsLd or IsSt
            // accepted; every other instruction short-circuits to -1 first.
            return IsLd(ci) || IsSt(ci) ? ci.LocalIndex() : -1;
        }

        internal static CodeInstruction LoadFromStore(CodeInstruction st)
        {
            // The short store forms carry no operand, so each maps to its matching short load. Any
            // other store, such as stloc.s on slot 7, keeps its operand and becomes the long ldloc
            // form, which can address any slot.
            if (st.opcode == OpCodes.Stloc_0) return new CodeInstruction(OpCodes.Ldloc_0);
            if (st.opcode == OpCodes.Stloc_1) return new CodeInstruction(OpCodes.Ldloc_1);
            if (st.opcode == OpCodes.Stloc_2) return new CodeInstruction(OpCodes.Ldloc_2);
            if (st.opcode == OpCodes.Stloc_3) return new CodeInstruction(OpCodes.Ldloc_3);
            return new CodeInstruction(OpCodes.Ldloc, st.operand);
        }

        internal static bool Calls(CodeInstruction ci, string name)
        {
            // Matches on the method name alone. Overloads and same-named methods on other types
            // all count, and constructor calls made with newobj never do.
            return (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) &&
                   (ci.operand as MethodBase) is MethodBase m && m.Name == name;
        }

        internal static bool LoadsInt(CodeInstruction ci, int v)
        {
            // Only the short opcodes for 0, 3 and 5 are checked. So LoadsInt(ci, 1) is false for
            // ldc.i4.1 and true only for ldc.i4.s 1 or ldc.i4 1. Convert.ToInt32 reads both the
            // sbyte operand of ldc.i4.s and the int operand of ldc.i4, so ldc.i4.s 10 matches v =
            // 10.
            if (v == 0 && ci.opcode == OpCodes.Ldc_I4_0) return true;
            if (v == 3 && ci.opcode == OpCodes.Ldc_I4_3) return true;
            if (v == 5 && ci.opcode == OpCodes.Ldc_I4_5) return true;
            return (ci.opcode == OpCodes.Ldc_I4_S || ci.opcode == OpCodes.Ldc_I4) &&
                   Convert.ToInt32(ci.operand) == v;
        }

        internal static bool LdFld(CodeInstruction ci, string name)
        {
            // Instance field loads only, matched by field name. ldsfld and ldflda do not match,
            // and neither does a same-named field on another type.
            return ci.opcode == OpCodes.Ldfld &&
                   (ci.operand as FieldInfo) is FieldInfo f && f.Name == name;
        }

        // Patch with a transpiler that must rewrite at least expectAtLeast
        // call sites; fails (and undoes itself) if the game code changed.
        internal static void Patch(MethodBase target, string transpiler, Type owner,
                                   int expectAtLeast, ref int total)
        {
            // Checked first, before the dictionary write below, which would throw on a null key.
            if (target == null) throw new Exception("target method missing");
            // The counter is reset before patching because Harmony runs the transpiler during
            // Harmony.Patch, and the transpiler is expected to add one to Hits[target] for every
            // call site it rewrites. Reading it straight after the call gives this patch's count
            // only.
            Hits[target] = 0;
            // The transpiler is looked up by name on owner, whether public or not, but it must be
            // static. Harmony runs it during this call, which is when Hits[target] is counted.
            Harmony.Patch(target,
                transpiler: new HarmonyMethod(owner.GetMethod(transpiler,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            // TryGetValue leaves got at 0 if the transpiler removed or never set the entry, so
            // that case fails the check below whenever expectAtLeast is above 0.
            int got;
            Hits.TryGetValue(target, out got);
            // For example, with expectAtLeast 2 and one site rewritten, the transpiler is removed
            // and the message reads like 'SomeType.SomeMethod changed (matched 1)'; Run logs that
            // as NOT applied.
            if (got < expectAtLeast)
            {
                // Removes every transpiler this Harmony id holds on target. If another fix had
                // already transpiled the same method, its transpiler is removed too.
                Harmony.Unpatch(target, HarmonyPatchType.Transpiler, Guid);
                throw new Exception(target.DeclaringType.Name + "." + target.Name +
                                    " changed (matched " + got + ")");
            }
            // Adds to the caller's running total, so one fix that patches several methods can
            // report all of its rewritten sites together.
            total += got;
        }
    }
}
