/*
 * Immutable set of four integers; ImageDef builds one from each blob string, taken in index, x, y,
 * size order.
 */
namespace WinterRemote
{

    public struct ImageBlob
    {
        public int X { get; }
        public int Y { get; }
        public int Size { get; }
        public int Index { get; }
        public ImageBlob(int index, int x, int y, int size)
        {
            this.X = x;
            this.Y = y;
            this.Index = index;
            this.Size = size;
        }
    }
}
