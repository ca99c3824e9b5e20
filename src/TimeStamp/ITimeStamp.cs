/*
 * Implemented by objects that expose a TimeStamp recording their last Modify call.
 */
namespace CMN_Patterns.TimeStamp
{
    public interface ITimeStamp
    {
        TimeStamp TimeStamp { get; }
    }
}
