/*
 * Sets up the plugin. It binds every setting with an English and a Russian description and a menu
 * order, builds the prefabs, applies all Harmony patches in the assembly, and then drives the
 * per-frame updates of the other subsystems. Changes to the gameplay settings are passed on to
 * Rules.Changed, but Roadside and the Visual and Advanced entries are not. When a ZNet starts or
 * is destroyed, the Network hooks clear every subsystem's state, and on start they register RPCs.
 * A "trails" console command reports status or, for a host with cheats, stamps or clears wear
 * around the player.
 */
using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Trails
{
    [BepInPlugin(Guid, "Trails", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.trails";
        public const string Version = "0.3.0";
        /// <summary>
        /// Cached in Awake so the static helpers can log. Before that it is null, and the helpers
        /// then do nothing because of the ?. calls.
        /// </summary>
        static BepInEx.Logging.ManualLogSource log;

        internal static ConfigEntry<bool> Enabled, Tamed, Wild, Carts, CropTrampling, Mud, Roadside;
        internal static ConfigEntry<bool> Thinning, GravelPebbles;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<WearRate> WearSpeed;
        internal static ConfigEntry<Growth> Regrowth;
        internal static ConfigEntry<int> RunBonus, StaminaSaving, RoadBonus;
        /// <summary>
        /// Indexed by the WearRate enum in declaration order: Slow 0.5, Normal 1, Fast 2, VeryFast
        /// 4.
        /// </summary>
        internal static readonly float[] WearScales = { 0.5f, 1f, 2f, 4f };
        /// <summary>
        /// Indexed by the Growth enum: Off 0, Slow 20, Normal 8, Fast 3 game days of half-life,
        /// matching the Regrowth description.
        /// </summary>
        internal static readonly double[] HalfLives = { 0, 20, 8, 3 };
        /// <summary>
        /// These arrays double as the AcceptableValueList for RunBonus, StaminaSaving and
        /// RoadBonus, so those entries accept only these values. The defaults 10, 15 and 5 each
        /// appear in their list.
        /// </summary>
        internal static readonly int[] RunBonuses = { 0, 5, 10, 15, 20, 25 };
        internal static readonly int[] StaminaSavings = { 0, 10, 15, 20, 30, 40 };
        internal static readonly int[] RoadBonuses = { 0, 5, 10, 15 };

        void Awake()
        {
            log = Logger;
            // Counts down by one per entry, so each later entry gets a lower Order and the
            // configuration manager lists them in binding order.
            var order = 100;
            Enabled = Bind("General", "Enabled", true, "Worn trails on.", "Протоптанные тропы включены.", order--);
            WearSpeed = Bind("General", "WearSpeed", WearRate.Normal,
                "How fast a trail wears in: Normal - the grass goes after some 16 crossings, the trail is finished after 45; Slow half as fast, Fast twice, VeryFast four times.",
                "Как быстро вытаптывается тропа: Normal - трава пропадает примерно после 16 проходов, тропа готова после 45; Slow вдвое медленнее, Fast вдвое быстрее, VeryFast вчетверо.", order--);
            Regrowth = Bind("General", "Regrowth", Growth.Normal,
                "How fast an unwalked trail grows back (it keeps for a game day first): its wear halves every 20 (Slow), 8 (Normal) or 3 (Fast) game days; Off - never.",
                "Как быстро зарастает нехоженая тропа (первые игровые сутки не меняется): износ вдвое за 20 (Slow), 8 (Normal) или 3 (Fast) игровых дня; Off - никогда.", order--);
            RunBonus = Bind("General", "RunBonus", 10, "% faster running and jogging on a finished trail (less on one wearing in).", "На сколько процентов быстрее бег и обычный ход по готовой тропе (по недотоптанной - меньше).", order--,
                new AcceptableValueList<int>(RunBonuses));
            StaminaSaving = Bind("General", "StaminaSaving", 15, "% less stamina for running on a finished trail.", "На сколько процентов меньше выносливости уходит на бег по готовой тропе.", order--,
                new AcceptableValueList<int>(StaminaSavings));
            RoadBonus = Bind("General", "RoadBonus", 5,
                "Roads: % faster than a trail per step (gravel one, stone two). On a road stamina also comes back faster (+25 % gravel, +50 % stone), carts are lighter, mounts faster; roads never grow back. Gravel: the hoe's \"Gravel road\" (1 stone); stone: the game's \"Paved road\" on top.",
                "Дороги: на сколько процентов быстрее тропы каждая ступень (гравий - одна, камень - две). На дороге ещё и выносливость восстанавливается быстрее (+25 % гравий, +50 % камень), телега легче, ездовой зверь быстрее; дорога не зарастает. Гравий - «Гравийная дорога» у мотыги (1 камень), камень - игровая «Мощёная дорога» поверх.", order--,
                new AcceptableValueList<int>(RoadBonuses));
            Carts = Bind("General", "Carts", true, "Cart wheels wear two ruts that grow into a wide road; a cart is lighter on ruts and roads.",
                "Колёса телег протаптывают две колеи, из которых выходит широкая дорога; на колее и дороге телега легче.", order--);
            Mud = Bind("General", "Mud", true, "Rain turns earth trails to mud: while the ground is wet they are slower (down to -10 %), not faster. Mountains, plains, ash and roads stay firm.",
                "Дождь размывает земляные тропы в грязь: пока сыро, по ним медленнее (до −10 %), а не быстрее. Горы, равнины, пепел и дороги не размокают.", order--);
            CropTrampling = Bind("General", "CropTrampling", true,
                "Crops get trampled: a step on a crop sets its growth back a tenth, the fifth step in a game day kills it. Sneaking does no harm.",
                "Грядки мнутся: шаг по посадке задерживает её рост на десятую часть, пятый шаг за игровые сутки губит её. Крадущимся шагом растения не мнутся.", order--);
            Roadside = Bind("General", "Roadside", true, "Flowers and bushes grow along old trails over time (meadows, Black Forest, plains).",
                "Вдоль старых троп со временем вырастают цветы и кусты (луга, Чёрный лес, равнины).", order--);
            Tamed = Bind("Creatures", "TamedWear", false, "Tamed animals wear trails too (big ones wider). Off: only players and carts do.",
                "Приручённые животные тоже протаптывают тропы (крупные - шире). Выключено: топчут только игроки и телеги.", order--);
            Wild = Bind("Creatures", "WildWear", false, "Wild animals wear trails too.", "Дикие животные тоже протаптывают тропы.", order--);
            // The trailing true marks the entry as local, so Bind leaves the multiplayer note out
            // of its description.
            GravelPebbles = Bind("Visual", "GravelPebbles", true, "Small pebbles drawn over gravel roads near you (one light mesh per 32 m area, no shadows). Yours only.",
                "Мелкие камешки на гравийных дорогах рядом с вами (один лёгкий меш на участок 32 м, без теней). Только у вас.", order--, null, true);
            Thinning = Bind("Visual", "GrassThinning", true, "The grass of a trail thins little by little before it goes (flat worlds). Yours only.",
                "Трава на тропе редеет понемногу, прежде чем пропасть (плоский мир). Только у вас.", order--, null, true);
            DebugLog = Bind("Advanced", "DebugLog", false, "Details in the log.", "Подробности в журнал.", order--, null, true);
            // Only these entries notify Rules. GravelPebbles, GrassThinning, Roadside and DebugLog
            // change nothing there.
            foreach (var entry in new ConfigEntryBase[] { Enabled, WearSpeed, Regrowth, RunBonus, StaminaSaving, Tamed, Wild, Carts, RoadBonus, CropTrampling, Mud })
            {
                // Each handler keeps its own entry and compares it by reference with
                // ChangedSetting. One handler is added per entry, and every handler runs on every
                // change, but only the matching one calls Rules.Changed.
                var e = entry;
                Config.SettingChanged += (s, argument) => { if (argument.ChangedSetting == e) Rules.Changed(); };
            }
            // Runs before PatchAll so the region and paint prefabs already exist when the patched
            // ZNetScene and ObjectDB Awake postfixes try to register them.
            Prefabs.Make();
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log("Trails " + Version);
        }

        void Update()
        {
            // One try covers all six calls. An exception in one subsystem skips those after it for
            // that frame and is logged as a warning every frame it recurs.
            try { Rules.Update(); Walkers.Update(); Painter.Update(); Host.Update(); Gravel.Update(); Cover.Update(); }
            catch (Exception error) { Warn("update: " + error); }
        }

        /// <summary>
        /// Joins the English and Russian text with " / ". Unless local is set, each half gets the
        /// note that the host's value applies in multiplayer. A null values argument leaves the
        /// entry unrestricted.
        /// </summary>
        ConfigEntry<T> Bind<T>(string section, string key, T value, string en, string ru, int order,
            AcceptableValueBase values = null, bool local = false)
        {
            return Config.Bind(section, key, value, new ConfigDescription(
                en + (local ? "" : " In multiplayer the host's value applies.")
                + " / " + ru + (local ? "" : " В мультиплеере действует значение хоста."),
                values, new ConfigurationManagerAttributes { Order = order }));
        }

        /// <summary>
        /// True only when Localization exists and its selected language is exactly "Russian"; any
        /// other case falls back to English in T.
        /// </summary>
        internal static bool Russian => Localization.instance != null
            && Localization.instance.GetSelectedLanguage() == "Russian";

        internal static string T(string ru, string en) { return Russian ? ru : en; }

        internal static void Log(string text) { log?.LogInfo(text); }
        internal static void Warn(string text) { log?.LogWarning(text); }
        /// <summary>
        /// Logs only once DebugLog has been bound and is switched on.
        /// </summary>
        internal static void Debug(string text) { if (DebugLog != null && DebugLog.Value) log?.LogInfo(text); }
    }

    [HarmonyPatch]
    static class Network
    {
        /// <summary>
        /// Clears all state first, so nothing from a previous session survives. If there is no
        /// routed RPC instance yet, the state is still cleared but no RPCs are registered.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
        static void Start()
        {
            Host.Clear();
            Walkers.Clear();
            Painter.Clear();
            Rules.Reset();
            Gravel.Clear();
            Cover.Clear();
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            Rules.Register(rpc);
            Host.Register(rpc);
            Painter.Register(rpc);
        }

        /// <summary>
        /// Clears the same state as Start without registering anything, and runs as a prefix,
        /// before ZNet itself is torn down.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
        static void Stop()
        {
            Host.Clear();
            Walkers.Clear();
            Painter.Clear();
            Rules.Reset();
            Gravel.Clear();
            Cover.Clear();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static void Command()
        {
            new Terminal.ConsoleCommand("trails",
                "[stamp N [radius] | clear [radius]] — Trails: wear here, or (host, cheats) wear the ground",
                args =>
                {
                    var player = Player.m_localPlayer;
                    if (player == null) { args.Context.AddString("trails: no player"); return; }
                    var where = player.transform.position;
                    // Only "stamp" and "clear" change wear. They need the host with cheats enabled
                    // and otherwise print a refusal.
                    if (args.Length >= 2 && (args[1] == "stamp" || args[1] == "clear"))
                    {
                        if (!Rules.Server || !args.Context.IsCheatsEnabled())
                        { args.Context.AddString("trails: host with devcommands only"); return; }
                        // The radius comes from the fourth argument, or for clear from the third,
                        // or else defaults to 1.5. For example, "trails stamp 30 4" gives radius 4
                        // and "trails clear 6" gives radius 6. "trails stamp 30" gives 1.5,
                        // because for stamp the third argument is the count. Invariant culture
                        // makes "2.5" parse whatever the game's locale.
                        var radius = args.Length >= 4 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                            ? r : args[1] == "clear" && args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var rr) ? rr : 1.5f;
                        // Prints the count of cells returned by Host.Scale.
                        if (args[1] == "clear") args.Context.AddString($"trails: {Host.Scale(where, radius, 0, true)} cells cleared (roads too)");
                        else
                        {
                            // The amount of wear added defaults to 20 when the third argument is
                            // missing or not a number.
                            var times = args.Length >= 3 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) ? s : 20f;
                            args.Context.AddString($"trails: {Host.Stamp(where, radius, times)} cells +{times}");
                        }
                        return;
                    }
                    // Any other arguments, including none, print the status line for the player's
                    // position.
                    args.Context.AddString(Status(where));
                });
        }

        /// <summary>
        /// Builds one status line. "off" means rules were received but disabled, while "waiting for
        /// the host" means none have arrived yet. The host section is added only when this peer is
        /// the server.
        /// </summary>
        internal static string Status(Vector3 pos)
        {
            var wear = TrailRegion.WearAt(pos);
            return "trails " + Plugin.Version + ": " + (Rules.Enabled ? "on" : Rules.Received ? "off" : "waiting for the host")
                + ", " + (Surface.Sphere ? "planet" : "flat")
                + ", " + $"wear here {wear:0.0} (thin {Stages.Thin(wear):0.00}, step {Stages.Paint(wear, 0)}, run {Stages.Speed(wear):0.00}), " +
                   $"on trail {Walkers.LocalTrail:0.00}, road {Walkers.LocalRoad}, wet {Walkers.Wet:0.00}{(Walkers.LocalMuddy ? " (mud)" : "")}, speed x{Effects.Speed():0.00}, "
                + $"trampled {Walkers.Trampled}, sown {Painter.Sown}, "
                + $"loaded regions {TrailRegion.Loaded.Count}, sent {Walkers.Sent}, painted {Painter.Painted}"
                + (Rules.Server ? ", host: " + Host.Report(pos) : "");
        }
    }

    /// The configuration manager reads "Order" from a class of this name by reflection.
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Set by Plugin.Bind to the countdown value.
        /// </summary>
        public int? Order;
    }

    /// How fast a trail wears in: the index into Plugin.WearScales.
    internal enum WearRate { Slow, Normal, Fast, VeryFast }

    /// How fast an unwalked trail grows back: the index into Plugin.HalfLives.
    internal enum Growth { Off, Slow, Normal, Fast }
}
