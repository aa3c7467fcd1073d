// Stand-in for Jotunn's piece usage tags (the names a PieceConfig's Usage lists).
namespace Jotunn.Configs
{
    public static class PieceUsages
    {
        public static string Misc => "Misc";
        public static string Crafting => "Crafting";
    }
}
