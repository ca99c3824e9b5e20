/*
 * Callback that a Subject calls on each notification, passing itself, the message code and an
 * optional parameter.
 */
namespace CMN_Patterns.Observer
{
    public interface IObserver
    {
        void Update(object subject, int nMsgNotify, object parameter);
    }
}
