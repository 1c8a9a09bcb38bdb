/*
 * Handle returned by MySubject.Subscribe: it keeps the subscriber and its subject. Disposing it
 * removes it from the subject's list, so the observer receives no further notifications.
 */
using System;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class MySubscription : IDisposable
    {
        public IObserver<IFeatureEvent> Observer { get; private set; }
        private MySubject _subject = null;

        public MySubscription(MySubject subject, IObserver<IFeatureEvent> observer)
        {
            if (subject == null) throw new ArgumentNullException("subject");

            _subject = subject;
            Observer = observer;
        }

        public void Dispose()
        {
            _subject.Unsubscribe(this);
        }
    }
}
