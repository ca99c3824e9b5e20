/*
 * Contract that Subject implements: attaching and detaching observers, notifying them with a
 * message code and parameter, identity properties, and checks on current membership.
 */
using System;

namespace CMN_Patterns.Observer
{
    public interface ISubject
    {
        #region interface IObserver
        void Attach(IObserver observer, AttachType nType);

        void Attach(IObserver observer);

        void Detach(IObserver observer);

        void Notify(int nMsgNotify);

        void Notify(int nMsgNotify, object parameter);
        #endregion

        #region interface IDname

        uint ObjectID { get; }
        uint GroupID { get; set; }
        string Name { get; set; }

        #endregion

        #region interface Debug

        bool CheckOnlyOneObserver(IObserver observerCheck);

        bool CheckObserver(IObserver observerCheck);

        void DetachAll();
        #endregion

    }
}
