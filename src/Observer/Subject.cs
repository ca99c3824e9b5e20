/*
 * Keeps an ordered list of observers and calls each one's Update when Notify runs. Attach, Detach
 * and DetachAll change the list at once when no notification is in progress. During a notification
 * they are queued in pending lists guarded by m_ObjSync, and CheckObservers applies them when the
 * outermost notification starts or ends. m_nNotifyNumber counts the notifications in progress, so
 * a Notify nested inside an Update neither applies pending changes nor disturbs the running loop.
 * Static hooks trace each notification and each observer call, and the static AllowNotify switch
 * silences every subject at once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Runtime.Serialization;

namespace CMN_Patterns.Observer
{
    [Serializable()]
    public class Subject : ISubject, IDeserializationCallback
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static bool m_bAllowNotify = true;

        /// <summary>
        /// All list and sync fields are non-serialized and rebuilt empty after deserialization, so
        /// a deserialized subject starts with no observers.
        /// </summary>
        [NonSerialized]
        private List<IObserver> m_LstObserver;

        /// <summary>
        /// Observers whose removal was requested during a notification; CheckObservers applies them
        /// later.
        /// </summary>
        [NonSerialized]
        private List<IObserver> m_LstObserverDetach;

        /// <summary>
        /// Observers queued to join during a notification, each with its requested position.
        /// </summary>
        [NonSerialized]
        private List<ObserverAttach> m_LstObserverAttach;

        /// <summary>
        /// Scratch list used only inside CheckObservers for observers queued both to leave and to
        /// join; it is cleared at the end of each pass.
        /// </summary>
        [NonSerialized]
        private List<IObserver> m_LstObserverNoChange;

        /// <summary>
        /// Guards the pending lists. m_LstObserver is locked separately, and when both are held,
        /// m_LstObserver is always taken first.
        /// </summary>
        [NonSerialized]
        private object m_ObjSync;

        /// <summary>
        /// Counts Notify calls running or waiting on this subject. It is incremented before the
        /// lock, so a thread blocked in Notify already counts, and an Attach made meanwhile is
        /// queued. Zero means changes can go straight into m_LstObserver.
        /// </summary>
        [NonSerialized]
        private long m_nNotifyNumber;

        /// <summary>
        /// Taken from ObjectID.NewID both in the constructor and after deserialization, so a
        /// deserialized subject gets a new number.
        /// </summary>
        [NonSerialized]
        private uint m_objectID;

        /// <summary>
        /// Not reset in OnDeserialization, so it reads 0 after deserialization until it is set.
        /// </summary>
        [NonSerialized]
        private uint m_groupID;

        #region Online

        /// <summary>
        /// A pending join: the observer, and whether it goes at the head or the tail of the list.
        /// </summary>
        private class ObserverAttach
        {
            public IObserver Observer;
            public AttachType Type;
        }

        /// <summary>
        /// These hooks are static, so one handler sees every subject. They run on the notifying
        /// thread while the m_LstObserver lock is held.
        /// </summary>
        public static Action<Subject, int> OnNotifyBegin { get; set; }

        public static Action<Subject, int> OnNotifyCompleted { get; set; }

        public static Action<IObserver, int, object> OnUpdateBegin { get; set; }

        public static Action<IObserver, int, object> OnUpdateCompleted { get; set; }
        #endregion

        public Subject()
        {
            m_LstObserver = new List<IObserver>();
            m_LstObserverDetach = new List<IObserver>();
            m_LstObserverAttach = new List<ObserverAttach>();
            m_LstObserverNoChange = new List<IObserver>();
            m_ObjSync = new object();
            m_nNotifyNumber = 0;
            m_objectID = CMN_Patterns.ObjectID.ObjectID.NewID();
        }

        /// <summary>
        /// Recreates the state the constructor would set, since the formatter does not run the
        /// constructor.
        /// </summary>
        void IDeserializationCallback.OnDeserialization(object sender)
        {
            m_LstObserver = new List<IObserver>();
            m_LstObserverDetach = new List<IObserver>();
            m_LstObserverAttach = new List<ObserverAttach>();
            m_LstObserverNoChange = new List<IObserver>();
            m_ObjSync = new object();
            m_nNotifyNumber = 0;
            m_objectID = CMN_Patterns.ObjectID.ObjectID.NewID();
        }

        public static bool AllowNotify
        {
            get { return m_bAllowNotify; }
            set { m_bAllowNotify = value; }
        }

        /// <summary>
        /// Returns the live list, not a copy, so edits made through it skip the queuing that Attach
        /// and Detach apply during a notification.
        /// </summary>
        public List<IObserver> ObserverArrayList
        {
            get { return m_LstObserver; }
        }

        /// <summary>
        /// Ignores null. With no notification in progress, it applies queued changes and then adds
        /// the observer at the tail, or at index 0 for eHead; an observer already present keeps its
        /// place. During a notification the request is queued instead.
        /// </summary>
        public void Attach(IObserver observer, AttachType nType)
        {
            if(observer == null)
            {
                return;
            }

            if(Interlocked.Read(ref m_nNotifyNumber) == 0)
            {
                lock(m_LstObserver)
                {
                    // Applies anything queued by a notification that ended before it could flush,
                    // so those earlier requests take effect ahead of this one.
                    CheckObservers();

                    if(m_LstObserver.Contains(observer) == false)
                    {
                        if(nType == AttachType.eTail)
                        {
                            m_LstObserver.Add(observer);
                        }
                        else
                        {
                            m_LstObserver.Insert(0, observer);
                        }
                    }
                }
            }
            else
            {
                AddObserver(observer, nType);
            }
        }

        /// <summary>
        /// Behaves like the two-argument Attach with eTail.
        /// </summary>
        public void Attach(IObserver observer)
        {
            if(observer == null)
            {
                return;
            }

            if(Interlocked.Read(ref m_nNotifyNumber) == 0)
            {
                lock(m_LstObserver)
                {
                    CheckObservers();

                    if(m_LstObserver.Contains(observer) == false)
                    {
                        m_LstObserver.Add(observer);
                    }
                }
            }
            else
            {
                AddObserver(observer, AttachType.eTail);
            }
        }

        /// <summary>
        /// With no notification running, it removes the observer at once, and an absent observer is
        /// a no-op. Otherwise the removal is queued and takes effect when the outermost
        /// notification finishes.
        /// </summary>
        public void Detach(IObserver observer)
        {
            if(observer == null)
            {
                return;
            }

            if(Interlocked.Read(ref m_nNotifyNumber) == 0)
            {
                lock(m_LstObserver)
                {
                    m_LstObserver.Remove(observer);
                }
            }
            else
            {
                DetachObserver(observer);
            }
        }

        /// <summary>
        /// Queues a join. A later request for an observer that is already queued is dropped, and
        /// the first request's position is kept.
        /// </summary>
        private void AddObserver(IObserver observer, AttachType nType)
        {
            lock(m_ObjSync)
            {
                bool bExist = false;
                int nCount = m_LstObserverAttach.Count;
                ObserverAttach observerAttach;
                for(int nIndex = 0; nIndex < nCount; nIndex++)
                {
                    observerAttach = m_LstObserverAttach[nIndex];
                    if(observerAttach.Observer == observer)
                    {
                        bExist = true;
                        break;
                    }
                }

                if(bExist == false)
                {
                    observerAttach = new ObserverAttach();
                    observerAttach.Observer = observer;
                    observerAttach.Type = nType;
                    m_LstObserverAttach.Add(observerAttach);
                }
            }
        }

        /// <summary>
        /// Queues a removal once per observer.
        /// </summary>
        private void DetachObserver(IObserver observer)
        {
            lock(m_ObjSync)
            {
                if(m_LstObserverDetach.Contains(observer) == false)
                {
                    m_LstObserverDetach.Add(observer);
                }
            }
        }

        /// <summary>
        /// Callers must hold the m_LstObserver lock, since this changes that list while taking only
        /// m_ObjSync. Removals are applied first, then joins. An observer queued both to leave and
        /// to join is neither removed nor added, so its membership stays as it was. Queued eHead
        /// joins each go to index 0, so later ones end up in front. Example: list [A, B], detach
        /// queue [A], attach queue [(A, eTail), (C, eHead)]; A stays, and C is inserted, giving [C,
        /// A, B].
        /// </summary>
        private void CheckObservers()
        {
            lock(m_ObjSync)
            {
                if(m_LstObserverAttach.Count > 0 || m_LstObserverDetach.Count > 0)
                {
                    int nDetachCount = m_LstObserverDetach.Count;
                    int nAttachCount = m_LstObserverAttach.Count;

                    IObserver observer;
                    ObserverAttach observerAttach;
                    for(int nDetach = 0; nDetach < nDetachCount; nDetach++)
                    {
                        observer = m_LstObserverDetach[nDetach];
                        for(int nAttach = 0; nAttach < nAttachCount; nAttach++)
                        {
                            observerAttach = m_LstObserverAttach[nAttach];
                            if(observer == observerAttach.Observer)
                            {
                                m_LstObserverNoChange.Add(observerAttach.Observer);
                            }
                        }
                    }

                    if(nDetachCount > 0)
                    {
                        for(int nIndex = 0; nIndex < nDetachCount; nIndex++)
                        {
                            observer = m_LstObserverDetach[nIndex];
                            if(m_LstObserverNoChange.Contains(observer) == false)
                            {
                                m_LstObserver.Remove(observer);
                            }
                        }
                        m_LstObserverDetach.Clear();
                    }

                    if(nAttachCount > 0)
                    {
                        for(int nIndex = 0; nIndex < nAttachCount; nIndex++)
                        {
                            observerAttach = m_LstObserverAttach[nIndex];
                            observer = observerAttach.Observer;
                            AttachType nType = observerAttach.Type;
                            if(m_LstObserver.Contains(observer) == false)
                            {
                                if(m_LstObserverNoChange.Contains(observer) == false)
                                {
                                    if(nType == AttachType.eTail)
                                    {
                                        m_LstObserver.Add(observer);
                                    }
                                    else
                                    {
                                        m_LstObserver.Insert(0, observer);
                                    }
                                }
                            }
                        }
                        m_LstObserverAttach.Clear();
                    }

                    m_LstObserverNoChange.Clear();
                }
            }
        }

        /// <summary>
        /// Does nothing while AllowNotify is false.
        /// </summary>
        public virtual void Notify(int nMsgNotify)
        {
            NotifyImplement(nMsgNotify, null);
        }

        public virtual void Notify(int nMsgNotify, object parameter)
        {
            NotifyImplement(nMsgNotify, parameter);
        }

        public uint ObjectID
        {
            get { return m_objectID; }
        }

        public virtual uint GroupID
        {
            get { return m_groupID; }
            set { m_groupID = value; }
        }

        /// <summary>
        /// Always empty, and assignment is ignored unless a subclass overrides it.
        /// </summary>
        public virtual string Name
        {
            get { return String.Empty; }
            set { }
        }
        
        /// <summary>
        /// Only a call that reads the count as 1, meaning no other notification is running or
        /// waiting, flushes queued changes, once before the loop and once after it. Nested calls
        /// from inside an Update leave the list unchanged. Observers queued for removal during the
        /// loop still receive this message, because the list is not changed until the flush.
        /// </summary>
        private void NotifyImplement(int nMsgNotify, object parameter)
        {
            if(!m_bAllowNotify)
            {
                return;
            }

            Interlocked.Increment(ref m_nNotifyNumber);

            try
            {
                lock(m_LstObserver)
                {
                    if(Interlocked.Read(ref m_nNotifyNumber) == 1)
                    {
                        CheckObservers();
                    }

                    if(OnNotifyBegin != null)
                    {
                        OnNotifyBegin(this, nMsgNotify);
                    }

                    // Observers queued to join during this loop are not in m_LstObserver yet; the
                    // second pass below reaches them.
                    int nSize = m_LstObserver.Count;
                    IObserver observer;
                    for(int nIndex = 0; nIndex < nSize; nIndex++)
                    {
                        observer = m_LstObserver[nIndex];
                        if(OnUpdateBegin != null)
                        {
                            OnUpdateBegin(observer, nMsgNotify, parameter);
                        }

                        observer.Update(this, nMsgNotify, parameter);

                        if(OnUpdateCompleted != null)
                        {
                            OnUpdateCompleted(observer, nMsgNotify, parameter);
                        }
                    }

                    // Second pass: observers queued to join during this notification also receive the
                    // current message, unless they are already members. They stay queued, and the
                    // closing CheckObservers adds them.
                    lock(m_ObjSync)
                    {
                        int nAttachCount = m_LstObserverAttach.Count;
                        if(nAttachCount > 0)
                        {
                            ObserverAttach observerAttach;
                            for(int nIndex = 0; nIndex < nAttachCount; nIndex++)
                            {
                                observerAttach = m_LstObserverAttach[nIndex];
                                if(m_LstObserver.Contains(observerAttach.Observer) == false)
                                {
                                    if(OnUpdateBegin != null)
                                    {
                                        OnUpdateBegin(observerAttach.Observer, nMsgNotify, parameter);
                                    }

                                    observerAttach.Observer.Update(this, nMsgNotify, parameter);

                                    if(OnUpdateCompleted != null)
                                    {
                                        OnUpdateCompleted(observerAttach.Observer, nMsgNotify, parameter);
                                    }
                                }
                            }
                        }
                    }

                    if(OnNotifyCompleted != null)
                    {
                        OnNotifyCompleted(this, nMsgNotify);
                    }

                    // Flushing here makes joins and leaves requested during the loop take effect
                    // before the next notification.
                    if(Interlocked.Read(ref m_nNotifyNumber) == 1)
                    {
                        CheckObservers();
                    }
                }
            }
            finally
            {
                // An Update that throws must not leave the subject counted as notifying.
                Interlocked.Decrement(ref m_nNotifyNumber);
            }
        }
        
        /// <summary>
        /// Ignores queued joins and leaves. It returns true only when the list holds exactly this
        /// one observer.
        /// </summary>
        public bool CheckOnlyOneObserver(IObserver observerCheck)
        {
            lock(m_LstObserver)
            {
                if(m_LstObserver.Count == 1 && m_LstObserver[0] == observerCheck)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares by reference with ==, while Attach and Detach go through List.Contains and
        /// Remove, which use Equals.
        /// </summary>
        public bool CheckObserver(IObserver observerCheck)
        {
            lock(m_LstObserver)
            {
                foreach(IObserver observer in m_LstObserver)
                {
                    if(observer == observerCheck)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// During a notification, every current member is queued for removal. An observer that is
        /// also queued to join survives, because CheckObservers treats it as unchanged. Queued
        /// joins of observers that were not members are still added afterwards.
        /// </summary>
        public void DetachAll()
        {
            if(Interlocked.Read(ref m_nNotifyNumber) == 0)
            {
                lock(m_LstObserver)
                {
                    m_LstObserver.Clear();
                }
            }
            else
            {
                lock(m_ObjSync)
                {
                    m_LstObserverDetach.AddRange(m_LstObserver);
                }
            }
        }
    }
}
