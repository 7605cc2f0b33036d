/*
 * Plain value type holding a kind, a style, a float box and one extra value.
 */
namespace PeldaRo
{
    internal struct Primitive
    {
        public int Kind;
        public int Style;
        public float X, Y, W, H;
        public float Extra;
    }
}
