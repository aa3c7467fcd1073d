using System;
using System.Collections.Generic;
using System.Linq;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Настройки выпадения записок из контейнеров. Доли групп перенормируются,
    /// если какая-то группа оказывается пустой или с нулевым весом.
    /// </summary>
    internal sealed class LootSettings
    {
        /// Вероятность того, что контейнер вообще содержит вино.
        public float ChestChance = 0.20f;
        /// Доля рецептов среди выпавших вин (кроме групп «только записки»).
        public float RecipeShare = 0.30f;

        // --- распределение заполненных контейнеров по группам: доли, перенормируются ---
        public float Own = 0.70f;
        /// <summary>
        /// Shares need not add up to 1. RollWine divides by the sum of the groups that remain. For
        /// example, if "next" drops out, own wins 0.70 / 0.95 ≈ 74% of the time.
        /// </summary>
        public float Past = 0.25f;
        public float Next = 0.05f;

        // --- preface: у тира игрока нет ни одного вина, а у следующего есть ---
        public bool Preface = true;

        // --- записки о ремесле ---
        public float CraftChance = 0.25f;
        /// Шанс повторной записки о ремесле, когда все доступные уже найдены.
        public float CraftRepeat = 0.03f;

        /// Вес уже известного вина в случайном выборе; неизвестное имеет вес 1.
        public float KnownWeight = 0.20f;

        /// <summary>
        /// KnownWeight is not read from the configuration, so it keeps its default of 0.20.
        /// </summary>
        public static LootSettings FromConfig()
        {
            return new LootSettings
            {
                ChestChance = TableConfig.ChestChance.Value,
                RecipeShare = TableConfig.RecipeShare.Value,
                Own = TableConfig.OwnShare.Value,
                Past = TableConfig.PastShare.Value,
                Next = TableConfig.NextShare.Value,
                Preface = TableConfig.Preface.Value,
                CraftChance = TableConfig.CraftChance.Value,
                CraftRepeat = TableConfig.CraftRepeatChance.Value,
            };
        }
    }

    /// <summary>
    /// Итог броска одного контейнера: вино (рецепт или записка) и/или записка о ремесле.
    /// </summary>
    internal sealed class LootRollResult
    {
        /// Выпавшее вино; null, если вино не выпало.
        public WineLore Wine;
        /// Выпал рецепт, а не записка о вине.
        public bool Recipe;
        /// Выпавшая записка о вине; null, если выпал рецепт.
        public LoreNote Note;
        /// Группа отбора: own/past/next.
        public string Group;
        /// Группа без выдачи рецепта: контейнер даёт только записку.
        public bool NotesOnly;
        /// Выпавшая записка о ремесле; null, если её не было.
        public LoreNote Craft;
        /// Записка о ремесле выпала повторно: все доступные уже были найдены.
        public bool CraftRepeat;

        /// <summary>Контейнер пуст: ни вина, ни записки о ремесле.</summary>
        public bool Empty => Wine == null && Craft == null;
    }

    /// <summary>Группа отбора вин с её весом.</summary>
    internal sealed class LootGroup
    {
        public string Name;
        public float Weight;
        /// Только записка, без выдачи рецепта.
        public bool NotesOnly;
        public List<WineLore> Wines;
    }

    /// <summary>
    /// Правила выпадения записок и рецептов из контейнеров по тиру игрока.
    /// </summary>
    internal static class LootRoll
    {
        /// <summary>Тиры, у которых есть вина в добыче, по возрастанию.</summary>
        public static SortedSet<int> TiersWithWines()
        {
            // Only wines with Tier > 0 count, so every tier in this set is positive. That lets
            // NextTier use 0 to mean "none".
            return new SortedSet<int>(Lore.Wines.Where(w => w.InLoot).Select(w => w.Tier));
        }

        /// <summary>Следующий после tier тир с винами; 0 — следующего нет.</summary>
        public static int NextTier(int tier)
        {
            // Returns 0 when no higher tier has wines. Callers treat 0 as "no next tier".
            return TiersWithWines().Where(t => t > tier).DefaultIfEmpty(0).First();
        }

        /// <summary>
        /// У тира игрока нет ни одного вина, но у следующего есть.
        /// </summary>
        public static bool IsPreface(int tier, LootSettings s)
        {
            return s.Preface && !TiersWithWines().Contains(tier) && NextTier(tier) > 0;
        }

        /// <summary>
        /// Группы отбора для игрока тира tier: свой тир, прошлые тиры и следующий.
        /// Если у своего тира вин нет, его место занимает следующий тир (preface,
        /// только записки) или прошлые тиры. Пустые группы и группы с нулевым
        /// весом выбрасываются.
        /// </summary>
        public static List<LootGroup> Groups(int tier, LootSettings s)
        {
            // When the player's own tier has no wines, the "own" group is filled from another list
            // before the empty-group filter runs. The own share is therefore not lost.
            List<WineLore> all = Lore.Wines.Where(w => w.InLoot).ToList();
            int next = NextTier(tier);
            var own = all.Where(w => w.Tier == tier).ToList();
            List<WineLore> past = all.Where(w => w.Tier < tier).ToList();
            List<WineLore> soon = next > 0 ? all.Where(w => w.Tier == next).ToList() : new List<WineLore>();
            bool preface = false;
            if (own.Count == 0)
            {
                if (s.Preface && soon.Count > 0)
                {
                    // In a preface, "own" and "next" both hold the next tier's wines and both are
                    // marked notes-only. A recipe from a tier above the player's cannot drop.
                    own = soon;
                    preface = true;
                }
                else
                {
                    // In this case "own" and "past" hold the same list, so past wines are picked
                    // with the weight Own + Past.
                    own = past;
                }
            }

            var groups = new List<LootGroup>
            {
                new LootGroup { Name = "own",  Weight = s.Own,  Wines = own,   NotesOnly = preface },
                new LootGroup { Name = "past", Weight = s.Past, Wines = past },
                new LootGroup { Name = "next", Weight = s.Next, Wines = soon, NotesOnly = preface },
            };
            // Где рецепт выпасть не может, остаются только вина с записками.
            foreach (LootGroup g in groups.Where(g => g.NotesOnly || s.RecipeShare <= 0f))
            {
                // This assigns a new list and does not filter in place. Shared lists such as
                // own/past or own/next are therefore never changed for the other group.
                g.Wines = g.Wines.Where(w => w.Notes.Count > 0).ToList();
            }

            // Every group that is returned has at least one wine. RollWine relies on this when it
            // indexes into the last wine.
            return groups.Where(g => g.Wines.Count > 0 && g.Weight > 0f).ToList();
        }

        /// <summary>
        /// Записки о ремесле, доступные игроку тира tier, в порядке нахождения;
        /// при preface — ещё и записки следующего тира.
        /// </summary>
        public static List<LoreNote> CraftCandidates(int tier, LootSettings s)
        {
            // -1 can never match a note tier, so outside a preface only notes up to the player's
            // tier qualify. Notes with tier 0 or below are never offered.
            int extra = IsPreface(tier, s) ? NextTier(tier) : -1;
            return Lore.CraftNotesInFindOrder
                .Where(n => n.Tier >= 1 && (n.Tier <= tier || n.Tier == extra))
                .ToList();
        }

        /// <summary>
        /// Два броска: вино (с шансом ChestChance) и записка о ремесле — первая
        /// ещё не найденная с шансом CraftChance, а если все найдены — случайная
        /// повторная с шансом CraftRepeat.
        /// </summary>
        public static LootRollResult Roll(int tier, Func<WineLore, bool> knows, ICollection<string> foundCraft, LootSettings s, Random rng)
        {
            var r = new LootRollResult();
            // Below tier 1 the container is always empty and no random numbers are drawn.
            if (tier < 1)
            {
                return r;
            }
            if (rng.NextDouble() < s.ChestChance)
            {
                RollWine(tier, knows, s, rng, r);
            }

            List<LoreNote> candidates = CraftCandidates(tier, s);
            // Craft notes drop strictly in find order. A later note cannot drop while an earlier
            // one is still missing.
            LoreNote fresh = candidates.FirstOrDefault(n => !foundCraft.Contains(n.Id));
            if (fresh != null)
            {
                if (rng.NextDouble() < s.CraftChance)
                {
                    r.Craft = fresh;
                }
            }
            else if (candidates.Count > 0 && rng.NextDouble() < s.CraftRepeat)
            {
                // The repeat draw is uniform over all candidates, whether or not they have been
                // found. It only happens when every candidate has already been found.
                r.Craft = candidates[rng.Next(candidates.Count)];
                r.CraftRepeat = true;
            }

            return r;
        }

        /// <summary>
        /// Выбор вина: группа по весу, вино в группе с пониженным весом известных
        /// (KnownWeight), затем рецепт (с шансом RecipeShare или если записок нет)
        /// или случайная записка. В группах NotesOnly — всегда записка.
        /// </summary>
        private static void RollWine(int tier, Func<WineLore, bool> knows, LootSettings s, Random rng, LootRollResult result)
        {
            List<LootGroup> groups = Groups(tier, s);
            float total = groups.Sum(g => g.Weight);
            // Covers the case where no group survives. The container then gets no wine, even
            // though the chest roll succeeded.
            if (total <= 0f)
            {
                return;
            }

            double roll = rng.NextDouble() * total;
            // Defaults to the last group. If floating-point rounding leaves roll at or just above
            // the sum of the weights, a group is still chosen.
            LootGroup chosen = groups[groups.Count - 1];
            foreach (LootGroup g in groups)
            {
                if (roll < g.Weight)
                {
                    chosen = g;
                    break;
                }
                roll -= g.Weight;
            }

            // With KnownWeight 0.2, an unknown wine is five times as likely as a known one. If
            // KnownWeight is 0 and every wine is known, the sum is 0 and the default last wine is
            // taken.
            double[] weights = chosen.Wines.Select(v => knows(v) ? s.KnownWeight : 1d).ToArray();
            double pick = rng.NextDouble() * weights.Sum();
            WineLore wine = chosen.Wines[chosen.Wines.Count - 1];
            for (int i = 0; i < weights.Length; i++)
            {
                if (pick < weights[i])
                {
                    wine = chosen.Wines[i];
                    break;
                }
                pick -= weights[i];
            }

            result.Wine = wine;
            result.Group = chosen.Name;
            result.NotesOnly = chosen.NotesOnly;
            // A wine without notes always becomes a recipe outside notes-only groups. Inside
            // notes-only groups, and whenever RecipeShare ≤ 0, Groups has already dropped wines
            // without notes. This keeps the index below valid.
            bool recipe = !chosen.NotesOnly
                && (wine.Notes.Count == 0 || rng.NextDouble() < s.RecipeShare);
            result.Recipe = recipe;
            if (!recipe)
            {
                result.Note = wine.Notes[rng.Next(wine.Notes.Count)];
            }
        }
    }

}
