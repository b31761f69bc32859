/*
 * Six alignment directions numbered 0 to 5, with None as 6.
 */
namespace Solrelia.Alignment
{
    public enum AlignmentDirection
    {
        Right = 0,
        Left = 1,
        Top = 2,
        Bottom = 3,
        Front = 4,
        Back = 5,
        None = 6
    }
}
