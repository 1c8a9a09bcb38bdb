using System;
using System.Collections.Generic;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class MySubject : IObservable<IFeatureEvent>, IObserver<IFeatureEvent>
    {
        public bool Initialized { get; set; }
        public bool Deactivated { get; set; }

        private List<MySubscription> subList = new List<MySubscription>();

        //Default constructor
        public MySubject()
        {
            Initialized = false;
            Deactivated = false;
        }

        public void OnCompleted()
        {
            if (!Initialized) return;

            subList.ForEach(u => u.Observer.OnCompleted());
        }

        public void OnError(Exception error)
        {
            if (!Initialized) return;

            subList.ForEach(u => u.Observer.OnError(error));
        }

        public void OnNext(IFeatureEvent t)
        {
            if (!Initialized) return;

            subList.ForEach(u => u.Observer.OnNext(t));
        }

        //Called by Observer
        public IDisposable Subscribe(IObserver<IFeatureEvent> observer)
        {
            if (Initialized) return null;

            MySubscription sub = new MySubscription(this, observer);

            subList.Add(sub);
            return sub;
        }

        //Called by encapsulated object because they need to unsubscribe
        internal void Unsubscribe(MySubscription sub)
        {
            // Copy on write, so an OnNext running on another thread keeps walking the old list
            subList = subList.FindAll(u => u != sub);
        }
    }
}
