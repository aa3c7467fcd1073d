// Stand-in for Jotunn's piece usages: the usage tags a piece config lists (kept on the config).
namespace Jotunn.Configs
{
    public static class PieceUsages
    {
        public const string Misc = "Misc";
        public const string Crafting = "Crafting";
    }
}
