/*
 * Plain value structs: a segment name with field indexes, and a segment's start and length as
 * longs.
 */
namespace DravaZo
{
    public struct FastHL7FilterPath
    {
        public string Segment;
        public int[] Fields;
    }

    public struct FastHL7Segment
    {
        public long Start;
        public long Length;
    }
}
