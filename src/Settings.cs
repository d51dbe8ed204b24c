/*
 * Declares and binds the mod's configuration entries on a BepInEx ConfigFile, each with an
 * English/Russian description, an optional value range and an IsAdminOnly flag taken from its
 * synced argument. The constructor binds every entry in one pass, including a wave section per
 * Grade value and an extra-guardian entry per biome from EncounterGear.Biomes. The accessor
 * members read the entries' current values on each call, so later edits are picked up.
 * BaseLootWeights parses a comma-separated weight string and falls back to LootModel.DefaultBase.
 * WaveSettings merges per-grade wave values with the biome extra.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace PovStrongboxes
{
    internal sealed class Settings
    {
        private readonly ConfigFile config;
        internal readonly ConfigEntry<bool> Generation, Verbose, TestSpawn, DiagnosticCommands, EnableHuginTutorial;
        internal readonly ConfigEntry<int> Unknown, Cap;
        internal readonly ConfigEntry<int> PlayerLevelPercent, BiomeLevelBonus;
        internal readonly ConfigEntry<int> MinRange, MaxRange, CheckSeconds, SpawnChance;
        internal readonly ConfigEntry<int> PlayerLimit, GroupLimit, CooldownSeconds, SealedMinutes, AbandonedFightHours, ReadyRetentionHours;
        internal readonly ConfigEntry<bool> PartyScaling;
        internal readonly ConfigEntry<int> PartyRadius, PartyLife, PartyDamage, PartyGuards;
        /// <summary>
        /// One tuple of minimum, maximum and base-wave entries per grade, filled in the constructor
        /// for each value of Grade, so the WaveSettings lookup succeeds for any declared grade.
        /// </summary>
        private readonly Dictionary<Grade, (ConfigEntry<int> Minimum, ConfigEntry<int> Maximum, ConfigEntry<int> BaseWaves)> waves = new Dictionary<Grade, (ConfigEntry<int>, ConfigEntry<int>, ConfigEntry<int>)>();
        /// <summary>
        /// Weight entries kept in the order of their names, which GradeWeights and TypeWeights
        /// preserve when copying values out.
        /// </summary>
        private readonly ConfigEntry<int>[] grades, types;
        private readonly ConfigEntry<int> waveCap;
        private readonly ConfigEntry<int> waveDelay;
        /// <summary>
        /// Holds only the biomes listed in EncounterGear.Biomes; HasBiome and WaveSettings rely on
        /// this key set.
        /// </summary>
        private readonly Dictionary<Heightmap.Biome, ConfigEntry<int>> biomeExtras = new Dictionary<Heightmap.Biome, ConfigEntry<int>>();
        internal readonly ConfigEntry<float> Quantity, Rarity, Scale, Opacity;
        private readonly ConfigEntry<string> baseLoot;
        internal readonly ConfigEntry<string> ModSupplies;
        internal readonly ConfigEntry<int> PlainGearPercent;
        internal readonly ConfigEntry<float> EliteScale, BossScale, EliteTint, BossTint;
        internal readonly ConfigEntry<Skin> Ui;

        internal Settings(ConfigFile config)
        {
            this.config = config;
            Generation = Bind("World", "Generate", true, "Generate new boxes / Генерировать новые сундуки", true);
            MinRange = Int("Events", "MinRadius", 60, 10, 450, "Minimum distance from the active player in metres / Минимальное расстояние до игрока в метрах");
            MaxRange = Int("Events", "MaxRadius", 150, 20, 500, "Maximum distance from the active player in metres / Максимальное расстояние до игрока в метрах");
            CheckSeconds = Int("Events", "CheckIntervalSeconds", 60, 10, 3600, "Server time between spawn checks / Интервал проверок сервера");
            SpawnChance = Int("Events", "SpawnChancePercent", 55, 0, 100, "Chance per check and overlapping group / Шанс за проверку на группу с пересекающимися областями");
            PlayerLimit = Int("Events", "MaxActivePerPlayer", 2, 1, 12, "Unresolved events per player / Незавершённые события на игрока");
            GroupLimit = Int("Events", "MaxActivePerGroup", 2, 1, 24, "Shared limit for overlapping areas / Общий предел для пересекающихся областей");
            CooldownSeconds = Int("Events", "CooldownSeconds", 120, 0, 3600, "Cooldown after removal or collection / Пауза после удаления или получения добычи");
            SealedMinutes = Int("Events", "SealedLifetimeMinutes", 15, 1, 180, "Time to activate a spawned strongbox / Срок для активации сундука");
            AbandonedFightHours = Int("Events", "AbandonedCombatHours", 6, 1, 168, "Inactivity before cleaning up an unfinished fight / Время без игроков до очистки незавершённого боя");
            ReadyRetentionHours = Int("Events", "UnclaimedRewardHours", 168, 1, 720, "Inactivity before cleaning up unclaimed loot from new events / Время без игроков до очистки незабранной добычи новых событий");
            Unknown = Int("World", "Unidentified", 20, 0, 100, "Chance of hiding modifiers / Шанс скрыть аффиксы");
            PlayerLevelPercent = Int("Encounter", "PlayerLevelPercent", 80, 0, 100, "Share of the PoV character level / Доля уровня персонажа PoV");
            BiomeLevelBonus = Int("Encounter", "BiomeLevelBonus", 6, 0, 40, "Maximum levels above the biome base, within its tier / Максимум уровней сверх базового уровня биома в пределах его диапазона");
            Cap = Int("Encounter", "GuardianCap", 16, 1, 32, "Maximum guardians per wave / Предел защитников в волне");
            waveCap = Int("Encounter", "WaveCap", 5, 1, 8, "Maximum waves including affixes / Предел волн с учётом аффиксов");
            waveDelay = Int("Encounter", "WaveDelaySeconds", 4, 1, 30, "Pause between waves / Пауза между волнами в секундах");
            PartyScaling = Bind("Multiplayer", "ScaleStrongboxes", true, "Freeze guardian difficulty at activation / Фиксировать сложность защитников при активации", true);
            PartyRadius = Int("Multiplayer", "Radius", 70, 10, 150, "Radius for player count and combat credit / Радиус подсчёта игроков и участия");
            PartyLife = Int("Multiplayer", "HealthPerPlayerPercent", 25, 0, 100, "Guardian health per extra participant / Здоровье защитников за дополнительного игрока");
            PartyDamage = Int("Multiplayer", "DamagePerPlayerPercent", 4, 0, 50, "Guardian damage per extra participant / Урон защитников за дополнительного игрока");
            PartyGuards = Int("Multiplayer", "GuardiansPerPlayer", 1, 0, 5, "Extra guardians per additional player / Защитники за дополнительного игрока");
            EliteScale = Bind("Guardian visuals", "EliteScale", 1.15f, "Elite scale / Масштаб элиты", true, new AcceptableValueRange<float>(1f, 1.2f));
            BossScale = Bind("Guardian visuals", "MiniBossScale", 1.27f, "Mini-boss scale / Масштаб мини-босса", true, new AcceptableValueRange<float>(1f, 1.35f));
            EliteTint = Bind("Guardian visuals", "EliteTint", 0.12f, "Elite warm tint / Тёплый оттенок элиты", true, new AcceptableValueRange<float>(0f, 0.35f));
            BossTint = Bind("Guardian visuals", "MiniBossTint", 0.22f, "Mini-boss warm tint / Тёплый оттенок мини-босса", true, new AcceptableValueRange<float>(0f, 0.35f));
            ModSupplies = Bind("Rewards", "ModSupplies", "", "Optional Biome@Prefab@MinLevel@WorldKey entries separated by semicolons / Дополнительная добыча из установленных модов", true);
            PlainGearPercent = Int("Rewards", "PlainEquipmentPercent", 15, 0, 100, "Chance for ordinary equipment inside its category / Шанс обычной экипировки внутри категории");
            baseLoot = Bind("Rewards", "BaseCountWeights", "10,24,36,22,7,1",
                "Relative weights of 1–6 base rewards / Веса базового количества от 1 до 6", true);
            Quantity = Bind("Rewards", "Quantity", 1f, "Reward count multiplier / Множитель количества", true,
                new AcceptableValueRange<float>(0.25f, 3f));
            Rarity = Bind("Rewards", "Rarity", 1f, "Reward rarity multiplier / Множитель редкости", true,
                new AcceptableValueRange<float>(0f, 3f));
            Scale = Bind("UI", "Scale", 1f, "Window scale / Масштаб окна", false,
                new AcceptableValueRange<float>(0.65f, 1.5f));
            Opacity = Bind("UI", "Opacity", 0.97f, "Background opacity / Прозрачность фона", false,
                new AcceptableValueRange<float>(0.4f, 1f));
            Ui = Bind("UI", "Style", Skin.Inherit, "Visual theme / Тема оформления", false);
            Verbose = Bind("Diagnostics", "Verbose", false, "Log world events / Журнал событий мира", false);
            // Reads the old UI/HuginTutorial value and uses it as the default of the new
            // EnableHuginTutorial key.
            EnableHuginTutorial = BindHuginTutorial();
            DiagnosticCommands = Bind("Diagnostics", "EnableCommands", false, "Expose commands only in an isolated test session / Показывать команды только в отдельной тестовой игре", true);
            TestSpawn = Bind("Diagnostics", "EnableTestSpawn", false, "Allow the host to spawn test encounters / Разрешить хосту создавать тестовые встречи", true);
            // Four names paired by position with four defaults; Weights indexes the defaults by
            // name position.
            grades = Weights("Rarity weights", new[] { "Normal", "Magic", "Rare", "Unique" }, new[] { 48, 36, 15, 1 });
            // Each BoxType name takes the default at its position, so Weights can index past the
            // five defaults and fail if the enum has more than five members.
            types = Weights("Box weights", Enum.GetNames(typeof(BoxType)), new[] { 28, 27, 21, 14, 10 });
            foreach (Grade grade in Enum.GetValues(typeof(Grade)))
            {
                // Defaults come from WaveSetup.Default, and the section name is built from the
                // grade's enum name.
                WaveSetup fallback = WaveSetup.Default(grade);
                string section = "Waves " + grade;
                waves.Add(grade, (
                    Int(section, "MinGuardians", fallback.Minimum, 1, 32, "Minimum per wave / Минимум защитников в волне"),
                    Int(section, "MaxGuardians", fallback.Maximum, 1, 32, "Maximum per wave / Максимум защитников в волне"),
                    Int(section, "BaseWaves", fallback.BaseWaves, 1, 8, "Base wave count / Базовое число волн")));
            }

            foreach (Heightmap.Biome biome in EncounterGear.Biomes)
            {
                // Every biome extra defaults to 0, so wave sizes only change where a value is
                // configured.
                biomeExtras.Add(biome, Int("Group " + biome, "ExtraGuardiansPerWave", 0, 0, 32, "Additional guardians in this biome / Дополнительные защитники в волне в этом биоме"));
            }
        }

        /// <summary>
        /// Returns the configured base reward weights, or LootModel.DefaultBase when the text is
        /// malformed. The default "10,24,36,22,7,1" splits into six parts, each parsing to a value
        /// within 0..10000, so it is accepted as long as DefaultBase also has six entries.
        /// </summary>
        internal int[] BaseLootWeights()
        {
            string[] parts = baseLoot.Value.Split(',');
            int[] result = new int[LootModel.DefaultBase.Length];
            // A count mismatch rejects the whole string; for example, "10,24,36,22,7" has five
            // parts and returns the default.
            if (parts.Length != result.Length) return LootModel.DefaultBase;
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), out result[i]) || result[i] < 0 || result[i] > 10000)
                    return LootModel.DefaultBase;
            // All-zero input such as "0,0,0,0,0,0" passes the per-item checks but is still
            // replaced by the default.
            if (!result.Any(weight => weight > 0)) return LootModel.DefaultBase;
            return result;
        }

        /// <summary>
        /// Builds a new array from the live entry values on each access.
        /// </summary>
        internal int[] GradeWeights => grades.Select(entry => entry.Value).ToArray();
        internal int[] TypeWeights => types.Select(entry => entry.Value).ToArray();

        internal bool HasBiome(Heightmap.Biome biome)
        {
            return biomeExtras.ContainsKey(biome);
        }

        /// <summary>
        /// Combines grade and biome settings. For example, grade minimum 3, maximum 6 and a biome
        /// extra of 2 give 5 and 8 guardians, while base waves, wave cap and delay pass through
        /// unchanged.
        /// </summary>
        internal WaveSetup WaveSettings(Heightmap.Biome biome, Grade grade)
        {
            // Throws only for a Grade value that was not present in the enum when the constructor
            // ran.
            var configured = waves[grade];
            // Biomes without an entry add nothing. The range limits apply to each entry alone, so
            // a sum such as 32 + 32 can exceed 32.
            int extra = biomeExtras.TryGetValue(biome, out ConfigEntry<int> value) ? value.Value : 0;
            return new WaveSetup(configured.Minimum.Value + extra, configured.Maximum.Value + extra,
                configured.BaseWaves.Value, waveCap.Value, waveDelay.Value);
        }

        /// <summary>
        /// Binds one 0..100 entry per name in the given section, using the name as the key and
        /// values[i] as its default.
        /// </summary>
        private ConfigEntry<int>[] Weights(string section, IReadOnlyList<string> names, IReadOnlyList<int> values)
        {
            return names.Select((name, i) => Int(section, name, values[i], 0, 100, "Relative weight / Относительный вес")).ToArray();
        }

        private ConfigEntry<bool> BindHuginTutorial()
        {
            ConfigDefinition legacy = new ConfigDefinition("UI", "HuginTutorial");
            // Saving is switched off while the temporary legacy entry is bound and removed. The
            // previous flag is restored in finally, even if Bind throws.
            bool wasSaving = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            bool value;
            try
            {
                // When the file still has the legacy key, its stored value is read; otherwise the
                // default true is used. Removing the entry drops it from the bound set.
                value = config.Bind(legacy, true, ConfigDescription.Empty).Value;
                config.Remove(legacy);
            }
            finally
            {
                config.SaveOnConfigSet = wasSaving;
            }
            // The migrated value only acts as a default, so a value already stored under
            // EnableHuginTutorial takes precedence over it.
            return Bind("UI", "EnableHuginTutorial", value, "Show Hugin's tip after the first discovery / Совет Хугина после первого обнаружения", false);
        }

        /// <summary>
        /// Every integer setting goes through here with synced set to true, so each is marked
        /// IsAdminOnly and clamped to its range.
        /// </summary>
        private ConfigEntry<int> Int(string section, string name, int value, int min, int max, string text)
        {
            return Bind(section, name, value, text, true, new AcceptableValueRange<int>(min, max));
        }

        /// <summary>
        /// A null range leaves the entry unconstrained, as with the booleans, strings and the Skin
        /// enum bound here.
        /// </summary>
        private ConfigEntry<T> Bind<T>(string section, string name, T value, string text, bool synced, AcceptableValueBase range = null)
        {
            return config.Bind(section, name, value, new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = synced }));
        }
    }
}
