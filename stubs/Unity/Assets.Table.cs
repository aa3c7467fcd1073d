// Stand-in for UnityEngine's Sprite made with a border (a nine-sliced sprite): the border is kept.
namespace UnityEngine
{
    public partial class Sprite
    {
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType);
            s.border = border;
            return s;
        }
    }
}
