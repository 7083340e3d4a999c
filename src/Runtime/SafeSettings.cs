/*
 * Binds the BepInEx configuration entries for the safe feature and turns them into spawn counts
 * and network timing options. The constructor binds entries in five sections; numeric entries go
 * through Bind, which attaches an allowed range, while boolean and string entries are bound
 * without one. Per-risk-level entries live in two parallel seven-slot arrays, one pair per level
 * from D to S++. SelectSpawnCount reads those arrays for a map's risk level, and NetworkOptions
 * converts percentages and milliseconds into fractions and seconds and clamps end-of-difficulty
 * values against the first step.
 */
using System;
using BepInEx.Configuration;
using IndustrialGoldSafe.Core;

namespace IndustrialGoldSafe.Runtime
{
    internal sealed class SafeSettings
    {
        internal readonly ConfigEntry<float> SpawnChance;
        internal readonly ConfigEntry<float> MinPath;
        internal readonly ConfigEntry<float> MinExitDistance;
        internal readonly ConfigEntry<float> DeepFraction;
        internal readonly ConfigEntry<float> MinSafeSeparation;
        internal readonly ConfigEntry<float> Period;
        internal readonly ConfigEntry<float> Width;
        internal readonly ConfigEntry<float> FinalPeriod;
        internal readonly ConfigEntry<float> FinalWidth;
        internal readonly ConfigEntry<float> EdgeToleranceMilliseconds;
        internal readonly ConfigEntry<float> Timeout;
        internal readonly ConfigEntry<float> Prepare;
        internal readonly ConfigEntry<float> Distance;
        internal readonly ConfigEntry<float> ValueMultiplier;
        internal readonly ConfigEntry<float> JamChancePercent;
        internal readonly ConfigEntry<float> AudioVolume;
        internal readonly ConfigEntry<float> DecoderChance;
        internal readonly ConfigEntry<float> DecoderSeconds;
        internal readonly ConfigEntry<int> MaxSafes;
        internal readonly ConfigEntry<int> Steps;
        internal readonly ConfigEntry<int> MinGold;
        internal readonly ConfigEntry<int> MaxGold;
        internal readonly ConfigEntry<int> ExtraQteSteps;
        internal readonly ConfigEntry<string> ExcludedGold;
        internal readonly ConfigEntry<string> RewardCountWeights;
        internal readonly ConfigEntry<bool> EntranceTest;
        internal readonly ConfigEntry<bool> RewardLinkedQte;
        internal readonly ConfigEntry<bool> TestSpawnDecoderBesideSafe;
        /// <summary>
        /// Slot order follows the riskLevels table in the constructor, D, C, B, A, S, S+, S++;
        /// SelectSpawnCount indexes these with SafeSpawnCount.RiskIndex, so that index has to use
        /// the same order.
        /// </summary>
        internal readonly ConfigEntry<int>[] RiskMaximumExtras = new ConfigEntry<int>[7];
        internal readonly ConfigEntry<float>[] RiskExtraChances = new ConfigEntry<float>[7];

        internal SafeSettings(ConfigFile file)
        {
            // Boolean entries use ConfigFile.Bind directly; the Bind helper below is only for
            // types that take a range.
            EntranceTest = file.Bind("1.刷新", "TestSpawnNearEntrance", false,
                "测试专用：开启后忽略刷新概率、数量和深度限制，在设施正门内部附近尝试放1个保险箱。会检查空地，不堵门或穿墙；关闭即恢复正常深处刷新。");
            SpawnChance = Bind(file, "1.刷新", "SpawnChancePercent", 100f, "旧版兼容项；正常模式现在固定保底1个，不再通过此项抽取是否生成。额外数量使用各Risk Level设置。", 0f, 100f);
            // Range 1 to 11; SelectSpawnCount also clamps its result to this value.
            MaxSafes = Bind(file, "1.刷新", "MaxSafes", 11, "每次探索的总数量硬上限（含保底1个）；各Risk Level的额外判定结果还受此上限约束。", 1, 11);
            MinPath = Bind(file, "1.刷新", "MinimumPathDistance", 12f, "保底箱优先距设施正门内部至少多远的行走距离（米）；无合适位置时逐步放宽。额外箱可分散到更浅区域。", 0f, 500f);
            MinExitDistance = Bind(file, "1.刷新", "MinimumExitDistance", 8f, "保底箱优先与正门、Fire Exit 保持的直线距离（米）；回退和额外箱仍保留不堵门的安全距离。", 2f, 100f);
            DeepFraction = Bind(file, "1.刷新", "DeepestFraction", .35f, "保底箱优先从最深的一部分可达位置中挑选。0.35=最深35%；无空间再逐步尝试较浅位置。额外箱在全设施内随机分散。", .05f, 1f);
            MinSafeSeparation = Bind(file, "1.刷新", "MinimumSafeSeparation", 12f, "两个保险箱之间至少保持多少米直线距离；额外箱在全设施内随机挑选，不为凑数量挤在一起。", 3f, 100f);
            // The four arrays are parallel: riskLevels appears in descriptions, riskKeys forms the
            // key (index 5 gives Risk_SPlus_MaximumExtras), and the defaults fill the same slot.
            string[] riskLevels = { "D", "C", "B", "A", "S", "S+", "S++" };
            string[] riskKeys = { "D", "C", "B", "A", "S", "SPlus", "SPlusPlus" };
            int[] defaultMaximum = { 1, 2, 2, 10, 10, 10, 10 };
            float[] defaultChance = { 10f, 30f, 30f, 50f, 50f, 50f, 50f };
            // Two entries per level, so the loop binds 14 entries in the spawn section.
            for (int i = 0; i < riskLevels.Length; i++)
            {
                RiskMaximumExtras[i] = Bind(file, "1.刷新", "Risk_" + riskKeys[i] + "_MaximumExtras",
                    defaultMaximum[i], "Risk Level " + riskLevels[i] + "：除保底1个以外，最多进行几次额外生成判定。0=只生成保底；每个名额独立判定。", 0, 10);
                RiskExtraChances[i] = Bind(file, "1.刷新", "Risk_" + riskKeys[i] + "_ExtraChancePercent",
                    defaultChance[i], "Risk Level " + riskLevels[i] + "：每个额外名额独立生成保险箱的概率（百分比）；不影响保底1个。", 0f, 100f);
            }

            RewardLinkedQte = file.Bind("2.开锁", "RewardLinkedQte", true,
                "按黄金数量决定成功次数。开启时，每箱生成就固定黄金件数，成功次数=黄金件数+ExtraQteSteps；失败、换人不重抽。界面只显示已成功次数，不提前显示总数。");
            ExtraQteSteps = Bind(file, "2.开锁", "ExtraQteSteps", 2,
                "关联模式下，在黄金件数上额外增加几次成功。默认2：1至5件对应3至7次。难度只递进到第五次，第五次以后保持相同转速与判定宽度。", 0, 25);
            Steps = Bind(file, "2.开锁", "RequiredSteps", 5,
                "仅关闭RewardLinkedQte时生效：固定需要连续成功几次；失误清空本次进度。难度最多递进五次。", 1, 30);
            JamChancePercent = Bind(file, "2.开锁", "JamChancePercent", 25f,
                "每次失败独立判定锁死的概率（百分比）。25=25%锁死、75%可继续；没有固定次数上限。失误、超时、退出、走开、死亡都算失败，且清空本次进度。", 0f, 100f);

            Period = Bind(file, "2.开锁", "PointerPeriodSeconds", 1.85f,
                "第一次判定的每圈秒数，越大越慢；前五次逐步加速到第五次设置，后续不再加速。", .5f, 20f);
            Width = Bind(file, "2.开锁", "TargetWidth", .18f,
                "第一次判定的高亮弧占比；前五次逐步缩小到第五次设置，后续不再缩小。0.18=18%。", .05f, .8f);
            FinalPeriod = Bind(file, "2.开锁", "FinalPointerPeriodSeconds", 1.25f,
                "第五次及以后的每圈秒数；前五次均匀过渡，不因该箱总次数改变。实际不会比第一次更慢。", .5f, 20f);
            FinalWidth = Bind(file, "2.开锁", "FinalTargetWidth", .1f,
                "第五次及以后的高亮弧占比。0.10=10%；前五次均匀过渡，实际不会比第一次更宽。", .05f, .8f);
            EdgeToleranceMilliseconds = Bind(file, "2.开锁", "EdgeToleranceMilliseconds", 30f,
                "显示高亮弧的两端各额外容错多少毫秒。30=稍早或稍晚擦边也可成功；不会扩大画面中的高亮弧。", 0f, 100f);
            Timeout = Bind(file, "2.开锁", "StepTimeoutSeconds", 10f,
                "每一步可操作的时间；自动至少设为一个完整指针周期。", 1f, 120f);
            Prepare = Bind(file, "2.开锁", "PrepareSeconds", .8f,
                "每次尝试最开始的准备时间（秒）；成功后连续旋转，不重复准备或归零。", .1f, 5f);
            Distance = Bind(file, "2.开锁", "MaximumOperatorDistance", 3f,
                "开锁时锁定移动与转视角；被外力推离保险箱超过该距离（米）会失败。", 1f, 10f);
            MinGold = Bind(file, "3.奖励", "MinimumGoldItems", 1,
                "每个保险箱最少奖励几件黄金废料。默认1；缩小范围后各件数权重会重新归一化。", 1, 5);
            MaxGold = Bind(file, "3.奖励", "MaximumGoldItems", 5,
                "每个保险箱最多奖励几件；自动不低于最小件数，最高5件。", 1, 5);
            // Bound without a range because it is a comma-separated string;
            // GoldRewardCount.DefaultWeights supplies the default text.
            RewardCountWeights = file.Bind("3.奖励", "RewardCountWeights", GoldRewardCount.DefaultWeights,
                "奖励1、2、3、4、5件的权重，用英文逗号分隔。默认分别为70%、20%、6%、3%、1%。只在最少/最多件数范围内抽取并归一化；无效或全为0时回退默认权重。仅房主设置生效。");
            ValueMultiplier = Bind(file, "3.奖励", "RewardValueMultiplier", 1f,
                "仅保险箱奖励的价值倍率；1=沿用 GoldScrapLite 与地图价值设置。", .01f, 100f);
            ExcludedGold = file.Bind("3.奖励", "ExcludedGoldIDs", "",
                "不希望作为奖励的黄金ID，用英文逗号分隔。留空=全部50种自然黄金废料，包括其特殊效果。不改变自然刷新设置。ID见README。");
            AudioVolume = Bind(file, "4.声音", "AudioVolume", .6f,
                "本机保险箱机械音效音量；0=静音，1=最大。仅影响本机声音，不改变其他玩家设置或怪物听觉。", 0f, 1f);
            DecoderChance = Bind(file, "5.破解器", "DecoderDropChancePercent", 5f,
                "每次成功打开保险箱后，独立额外掉落一个一次性破解器的概率。5=5%；不占1至5件黄金名额。手动开箱与破解器开箱均会判定，仅房主设置生效。", 0f, 100f);
            DecoderSeconds = Bind(file, "5.破解器", "DecoderDurationSeconds", 15f,
                "安装后自动破解所需秒数。可以离开，也可打开已锁死的保险箱；安装即不可回收，成功后留在门上。仅房主设置生效。", 1f, 300f);
            TestSpawnDecoderBesideSafe = file.Bind("5.破解器", "TestSpawnDecoderBesideSafe", false,
                "测试专用：每个成功刷新的保险箱前方额外放1个破解器，不需要先开箱，不占黄金名额，也不改变正常的5%掉落。测试结束后关闭。仅房主设置生效。");
        }

        /// <summary>
        /// Wraps the description with AcceptableValueRange so BepInEx clamps the entry into [min,
        /// max]; the IComparable constraint is what that range type requires.
        /// </summary>
        static ConfigEntry<T> Bind<T>(ConfigFile f, string section, string key, T value, string description, T min, T max) where T : IComparable
        {
            return f.Bind(section, key, value, new ConfigDescription(description, new AcceptableValueRange<T>(min, max)));
        }

        /// <summary>
        /// An unrecognised risk level (negative index) yields 1 without rolling; otherwise
        /// SafeSpawnCount.Select rolls with that level's maximum and chance. The result is clamped
        /// to at least 1 and at most MaxSafes, e.g. 0 becomes 1 and 14 with MaxSafes 11 becomes 11.
        /// </summary>
        internal int SelectSpawnCount(int seed, string riskLevel)
        {
            int index = SafeSpawnCount.RiskIndex(riskLevel);
            int extra = index < 0 ? 1 : SafeSpawnCount.Select(seed, RiskMaximumExtras[index].Value, RiskExtraChances[index].Value);
            return Math.Max(1, Math.Min(MaxSafes.Value, extra));
        }

        /// <summary>
        /// Builds a new options object from the current entry values, so config changes show up
        /// only in later calls.
        /// </summary>
        internal SafeNetworkOptions NetworkOptions()
        {
            // JamChancePercent 25 becomes 0.25 and EdgeToleranceMilliseconds 30 becomes 0.03 s.
            // FinalPeriod 2.0 with Period 1.85 gives EndPeriodSeconds 1.85, so the pointer never
            // ends slower than it starts. FinalWidth 0.3 with Width 0.18 gives 0.18. Timeout 1
            // with Period 1.85 gives a 1.85 s step timeout, so each step lasts at least one turn.
            // The lead and timestamp tolerance values are fixed here, not read from config.
            return new SafeNetworkOptions
            {
                RequiredSteps = Steps.Value,
                JamChancePerFailure = JamChancePercent.Value / 100d,
                DecoderSeconds = DecoderSeconds.Value,
                PeriodSeconds = Period.Value,
                TargetWidth = Width.Value,
                EndPeriodSeconds = Math.Min(FinalPeriod.Value, Period.Value),
                EndTargetWidth = Math.Min(FinalWidth.Value, Width.Value),
                EdgeToleranceSeconds = EdgeToleranceMilliseconds.Value / 1000d,
                MinimumTargetLeadSeconds = .35,
                StepTimeoutSeconds = Math.Max(Timeout.Value, Period.Value),
                PrepareSeconds = Prepare.Value,
                InteractionDistance = Distance.Value,
                TimestampToleranceSeconds = .18
            };
        }
    }
}
