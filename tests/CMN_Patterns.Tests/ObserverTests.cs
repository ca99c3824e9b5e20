/*
 * Tests Subject's observer list through Probe. Probe logs each Update as name, code and parameter
 * into one shared list, so the expected strings show both order and content. The cases cover
 * attach order and duplicates, detaching, changes and nested Notify calls made from inside Update,
 * and an Update that throws. They also cover concurrent changes, the static hooks, the static
 * AllowNotify switch and a serialization round trip. xUnit builds a new instance per test, so
 * m_log and m_subject start empty each time, while static settings are reset in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using Xunit;

// Subject.AllowNotify, its hooks, TimeStamp.GlobalTime and the id counters are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CMN_Patterns.Tests
{
    using CMN_Patterns.Observer;

    public class ObserverTests
    {
        /// <summary>
        /// Writes name, code and parameter of each call to a shared log, then runs m_onUpdate.
        /// </summary>
        private class Probe : IObserver
        {
            private readonly string m_strName;
            private readonly List<string> m_log;
            /// <summary>
            /// Runs after the entry is logged, which lets a test change the subject from inside
            /// Update.
            /// </summary>
            public Action<int> m_onUpdate;
            /// <summary>
            /// Records the subject argument, so a test can check that it is the notifying Subject
            /// itself.
            /// </summary>
            public object m_lastSubject;

            public Probe(string name, List<string> log)
            {
                m_strName = name;
                m_log = log;
            }

            public void Update(object subject, int nMsgNotify, object parameter)
            {
                m_lastSubject = subject;
                // The expected logs show that Notify without a parameter adds nothing, as in "A1",
                // while Notify(2, "p") gives "A2p".
                m_log.Add(m_strName + nMsgNotify + parameter);
                if(m_onUpdate != null)
                {
                    m_onUpdate(nMsgNotify);
                }
            }

            /// <summary>
            /// The hooks concatenate the observer, so this makes them log its name, as in
            /// "&lt;A5x".
            /// </summary>
            public override string ToString()
            {
                return m_strName;
            }
        }

        /// <summary>
        /// The extra field shows whether a derived class's own data survives deserialization.
        /// </summary>
        [Serializable]
        public class LabelledSubject : Subject
        {
            public string m_strLabel;
        }

        private readonly List<string> m_log = new List<string>();
        private readonly Subject m_subject = new Subject();

        private Probe NewProbe(string name)
        {
            return new Probe(name, m_log);
        }

        private Probe AttachProbe(string name)
        {
            Probe probe = NewProbe(name);
            m_subject.Attach(probe);
            return probe;
        }

        /// <summary>
        /// Notifies with the code and returns what the observers logged for it alone.
        /// </summary>
        private string[] Deliver(int nMsgNotify)
        {
            m_log.Clear();
            m_subject.Notify(nMsgNotify);
            return m_log.ToArray();
        }

        [Fact]
        public void AttachOrdersObserversAndNotifyCallsEachOnce()
        {
            Probe a = NewProbe("A");
            Probe b = NewProbe("B");

            m_subject.Attach(a);
            Assert.True(m_subject.CheckOnlyOneObserver(a));
            m_subject.Attach(b, AttachType.eHead);
            // The calls so far are A, then B at the head, then A again, B at the tail, and null.
            // The log B1 A1 shows that B stayed first and that the repeats and null added nothing.
            m_subject.Attach(a);
            m_subject.Attach(b, AttachType.eTail);
            m_subject.Attach(null);
            Assert.False(m_subject.CheckOnlyOneObserver(a));
            Assert.True(m_subject.CheckObserver(b));

            m_subject.Notify(1);
            m_subject.Notify(2, "p");
            Assert.Equal(new[] { "B1", "A1", "B2p", "A2p" }, m_log);
            Assert.Same(m_subject, a.m_lastSubject);
        }

        [Fact]
        public void DetachedObserversAreSkipped()
        {
            Probe a = AttachProbe("A");
            AttachProbe("B");

            // Detaching an observer that is already detached, or null, is expected to do no harm.
            m_subject.Detach(a);
            m_subject.Detach(a);
            m_subject.Detach(null);
            Assert.False(m_subject.CheckObserver(a));
            Assert.Equal(new[] { "B1" }, Deliver(1));

            m_subject.DetachAll();
            Assert.Empty(Deliver(2));
        }

        [Fact]
        public void ChangesDuringNotifyApplyWhenItEnds()
        {
            // The case worked through over CheckObservers: [A, B], detach A, attach A and C at the head.
            Probe a = AttachProbe("A");
            AttachProbe("B");
            Probe c = NewProbe("C");
            // A detaches and reattaches itself and puts C at the head mid-call. B and the newly
            // attached C still get message 1, and the new order C, A, B takes effect from message
            // 2.
            a.m_onUpdate = code =>
            {
                m_subject.Detach(a);
                m_subject.Attach(a);
                m_subject.Attach(c, AttachType.eHead);
            };

            Assert.Equal(new[] { "A1", "B1", "C1" }, Deliver(1));
            a.m_onUpdate = null;
            Assert.Equal(new[] { "C2", "A2", "B2" }, Deliver(2));
        }

        [Fact]
        public void LeaversGetTheCurrentMessageAndNestedNotifyKeepsTheList()
        {
            Probe a = AttachProbe("A");
            Probe b = AttachProbe("B");
            Probe d = NewProbe("D");
            // On code 1, A removes B and sends 9 from inside Update. The nested call still reaches
            // B, and B also gets the outer message 1 before leaving, so message 2 reaches A only.
            a.m_onUpdate = code =>
            {
                if(code == 1)
                {
                    m_subject.Detach(b);
                    m_subject.Notify(9);
                }
            };

            Assert.Equal(new[] { "A1", "A9", "B9", "B1" }, Deliver(1));
            Assert.Equal(new[] { "A2" }, Deliver(2));

            // Calls DetachAll and then Attach from inside Update. D, added mid-call, still gets 3,
            // and from 4 on only D remains.
            a.m_onUpdate = code =>
            {
                m_subject.DetachAll();
                m_subject.Attach(d);
            };
            Assert.Equal(new[] { "A3", "D3" }, Deliver(3));
            Assert.Equal(new[] { "D4" }, Deliver(4));
        }

        [Fact]
        public void AThrowingUpdateLeavesTheSubjectFreeToChange()
        {
            Probe a = AttachProbe("A");
            a.m_onUpdate = code => { throw new InvalidOperationException(); };
            // The exception reaches the caller of Notify. The Detach and Attach that follow must
            // then take effect at once, so only B gets 2.
            Assert.Throws<InvalidOperationException>(() => m_subject.Notify(1));

            m_subject.Detach(a);
            AttachProbe("B");
            Assert.Equal(new[] { "B2" }, Deliver(2));
        }

        [Fact]
        public void CheckObserverWithstandsChangesFromAnotherThread()
        {
            Probe a = AttachProbe("A");
            // The test passes if none of the 20000 CheckObserver calls throws while another thread
            // keeps detaching and reattaching A in a list of 101 observers.
            for(int nIndex = 0; nIndex < 100; nIndex++)
            {
                AttachProbe("B" + nIndex);
            }
            bool bStop = false;
            System.Threading.Thread thread = new System.Threading.Thread(() =>
            {
                while(!bStop)
                {
                    m_subject.Detach(a);
                    m_subject.Attach(a);
                }
            });
            thread.Start();
            try
            {
                for(int nIndex = 0; nIndex < 20000; nIndex++)
                {
                    m_subject.CheckObserver(NewProbe("C"));
                }
            }
            finally
            {
                // Stops and joins the thread even when the loop fails, so it cannot keep changing
                // the list after the test.
                bStop = true;
                thread.Join();
            }
        }

        [Fact]
        public void HooksTraceEachNotificationAndUpdate()
        {
            AttachProbe("A");
            AttachProbe("B");
            try
            {
                // The hooks are static and affect every Subject, hence the reset to null in
                // finally.
                Subject.OnNotifyBegin = (subject, code) => m_log.Add("begin" + code + (subject == m_subject));
                Subject.OnUpdateBegin = (observer, code, parameter) => m_log.Add("<" + observer + code + parameter);
                Subject.OnUpdateCompleted = (observer, code, parameter) => m_log.Add(">" + observer + code + parameter);
                Subject.OnNotifyCompleted = (subject, code) => m_log.Add("end" + code + (subject == m_subject));

                m_subject.Notify(5, "x");
            }
            finally
            {
                Subject.OnNotifyBegin = null;
                Subject.OnUpdateBegin = null;
                Subject.OnUpdateCompleted = null;
                Subject.OnNotifyCompleted = null;
            }

            // The expected order is begin, then for each observer its before hook, its Update and
            // its after hook, then end. True confirms the hooks received m_subject.
            Assert.Equal(new[] { "begin5True", "<A5x", "A5x", ">A5x", "<B5x", "B5x", ">B5x", "end5True" }, m_log);
        }

        [Fact]
        public void AllowNotifySilencesEverySubject()
        {
            Subject other = new Subject();
            AttachProbe("A");
            other.Attach(NewProbe("B"));
            try
            {
                // AllowNotify is static, so false silences both subjects and must be restored for
                // later tests.
                Subject.AllowNotify = false;
                m_subject.Notify(1);
                other.Notify(1);
                Assert.Empty(m_log);
            }
            finally
            {
                Subject.AllowNotify = true;
            }

            m_subject.Notify(2);
            other.Notify(2);
            Assert.Equal(new[] { "A2", "B2" }, m_log);
        }

        [Fact]
        public void DeserializedSubjectKeepsItsFieldsAndStartsAfresh()
        {
            LabelledSubject original = new LabelledSubject();
            original.m_strLabel = "label";
            original.GroupID = 7;
            original.Attach(NewProbe("A"));

            DataContractSerializer serializer = new DataContractSerializer(typeof(LabelledSubject));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, original);
            // Rewinds the stream so ReadObject reads what was written above from its start.
            stream.Position = 0;
            LabelledSubject copy = (LabelledSubject)serializer.ReadObject(stream);

            // The copy keeps its own field but gets a new ObjectID, GroupID 0 instead of 7 and an
            // empty observer list. It still notifies observers attached afterwards.
            Assert.Equal("label", copy.m_strLabel);
            Assert.NotEqual(original.ObjectID, copy.ObjectID);
            Assert.Equal(0u, copy.GroupID);
            Assert.Empty(copy.ObserverArrayList);

            copy.Attach(NewProbe("B"));
            copy.Notify(1);
            Assert.Equal(new[] { "B1" }, m_log);
        }
    }
}
