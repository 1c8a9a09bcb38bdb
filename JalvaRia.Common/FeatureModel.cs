using System;
using System.Collections.Generic;
using System.IO;

namespace JalvaRia.Common
{
    /// <summary>
    /// An event that a feature manager publishes to its observers.
    /// </summary>
    public interface IFeatureEvent
    {
    }

    /// <summary>
    /// Base of the feature events: the source manager, a summary and a detail text.
    /// </summary>
    public abstract class FeatureEventBase : IFeatureEvent
    {
        #region Constructors

        protected FeatureEventBase(IFeatureManager manager)
        {
            Manager = manager;
        }

        #endregion

        #region Properties

        public IFeatureManager Manager { get; private set; }

        public string Summary { get; protected set; }

        public string Detail { get; protected set; }

        #endregion

        public override string ToString()
        {
            return "[" + (Manager == null ? "" : Manager.Title) + "] " + Summary + ": " + Detail;
        }
    }

    /// <summary>
    /// A feature of a layer, initialised, queried and disposed by its layer director.
    /// </summary>
    public interface IFeatureManager : IDisposable
    {
        #region IFeatureManager Members

        string Title { get; }

        void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer);

        void StatusQuery(TextWriter writer);

        #endregion
    }

    /// <summary>
    /// The director of one layer of the program.
    /// </summary>
    public interface ILayerDirector
    {
        [Obsolete]
        void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer);

        [Obsolete]
        void Dispose();
    }

    /// <summary>
    /// A layer director that hands Initialize, StatusQuery and Dispose to each of its feature managers.
    /// </summary>
    public abstract class LayerDirectorBase : ILayerDirector
    {
        #region Fields

        private readonly List<IFeatureManager> _featureManagers = new List<IFeatureManager>();

        #endregion

        #region Properties

        public abstract string Title { get; }

        protected List<IFeatureManager> FeatureManagers
        {
            get { return _featureManagers; }
        }

        #endregion

        #region ILayerDirector Members

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            foreach (IFeatureManager fm in _featureManagers)
            {
                fm.Initialize(observable, observer);
            }
        }

        public void StatusQuery(TextWriter writer)
        {
            foreach (IFeatureManager fm in _featureManagers)
            {
                writer.WriteLine("[" + Title + "/" + fm.Title + "]");
                fm.StatusQuery(writer);
            }
        }

        public void Dispose()
        {
            for (int i = _featureManagers.Count - 1; i >= 0; i--)
            {
                _featureManagers[i].Dispose();
            }
        }

        #endregion
    }
}
