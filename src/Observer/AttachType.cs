/*
 * Where Subject.Attach places a new observer: at the list's front or its end.
 */
namespace CMN_Patterns.Observer
{
    public enum AttachType
    {
        eHead,
        eTail
    }
}
