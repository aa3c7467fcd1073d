using System.Collections.Generic;
using UnityEngine;
using Winemaking.Features.Fermentation;

namespace Winemaking.Features.WinemakerTable
{
    /// <summary>
    /// Данные вина для книги и добычи: рецепт, тир, биом и записки о нём.
    /// </summary>
    internal sealed class WineLore
    {
        public readonly WineRecipe Recipe;
        /// <summary>Тир вина; 0 — вино не попадает в добычу.</summary>
        public int Tier;
        public Heightmap.Biome Biome;
        public string EpigraphToken;
        public int Batch;
        /// <summary>
        /// Not read by the loot or text code shown here.
        /// </summary>
        public int[] Counts;
        public int[] Adds;
        public string JournalKey;
        public int Chapter;
        /// <summary>Записки об этом вине.</summary>
        public readonly List<LoreNote> Notes = new List<LoreNote>();

        /// <summary>
        /// The Notes list is created once and never replaced. Code adds notes to it in place.
        /// </summary>
        public WineLore(WineRecipe recipe)
        {
            Recipe = recipe;
        }

        /// <summary>
        /// The wine's identity comes from its recipe, so two WineLore objects for the same recipe
        /// share an Id.
        /// </summary>
        public string Id { get { return Recipe.Id; } }

        /// <summary>Вино участвует в добыче.</summary>
        public bool InLoot { get { return Tier > 0; } }
    }

    /// <summary>
    /// Записка: о вине или о ремесле.
    /// </summary>
    internal sealed class LoreNote
    {
        public string Id;
        /// <summary>Записка о ремесле.</summary>
        public bool Craft;
        /// <summary>Вино, к которому относится записка.</summary>
        public WineLore Wine;
        /// <summary>
        /// LootRoll.CraftCandidates reads this for craft notes: only tiers of 1 or more are ever
        /// offered.
        /// </summary>
        public int Tier;
        public Heightmap.Biome Biome;
        public string TextToken;
        public string TitleToken;
        public string Topic;
        public string ShortToken;
        public bool BuiltIn;
        // Порядок нахождения записок.
        public int FindOrder;

        /// <summary>
        /// Shows the Id so notes are readable in logs and debug views.
        /// </summary>
        public override string ToString() { return Id; }
    }
}
