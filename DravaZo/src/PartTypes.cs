/*
 * Enums for message parts: the part levels from segment down to subcomponent, the kinds of path
 * token including hyphen and dot, and three segment names. The zero values, unknown and None, are
 * the defaults of the first two.
 */
namespace DravaZo
{
    public enum PartTypes
    {
        unknown,
        Segment,
        Field,
        RepeatField,
        Component,
        SubComponent
    }

    public enum PathTypes
    {
        None,
        Segment,
        SegmentIndex,
        Field,
        FieldRepeatIndex,
        Component,
        SubComponent,
        Hyphen,
        Dot
    }

    public enum SegmentsEnum
    {
        MSH,
        PID,
        MSA
    }
}
