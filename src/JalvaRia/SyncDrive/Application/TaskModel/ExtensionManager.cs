/*
 * Runs MEF composition for the parts placed in CompositionBatch, resolving their imports from
 * assemblies in the StandardParts and ExtensionParts folders beside the executing assembly.
 * Callers add parts to CompositionBatch and then call Compose. Compose builds a new catalog and
 * container on each call under _syncLock. A folder that does not exist is simply left out of the
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Reflection;

using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Application.TaskModel
{
    public class ExtensionManager : IFeatureManager, IDisposable
    {
        // Sync lock used while handling commands and notifications.
        private object _syncLock = new object();

        /// <summary>
        /// Created once in the constructor, so parts added to it before Compose are the ones
        /// composed.
        /// </summary>
        public CompositionBatch CompositionBatch { get; private set; }

        #region Primary entry points

        public ExtensionManager()
        {
            CompositionBatch = new CompositionBatch();
        }

        public string Title
        {
            get { return "ExtensionManager"; }
        }

        public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
        {
            lock (_syncLock)
            {
            }
        }

        public void Compose()
        {
            // Compose Parts
            lock (_syncLock)
            {
                // Define catalogs
                List<ComposablePartCatalog> catalogs = new List<ComposablePartCatalog>();

                // Get path
                string strInstallPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\";

                // Add Standard catalog
                if (Directory.Exists(strInstallPath + "StandardParts"))
                    catalogs.Add(new DirectoryCatalog(strInstallPath + "StandardParts"));

                // Add Extension catalog
                if (Directory.Exists(strInstallPath + "ExtensionParts"))
                    catalogs.Add(new DirectoryCatalog(strInstallPath + "ExtensionParts"));

                // Compose all catalogs
                AggregateCatalog catalog = new AggregateCatalog(catalogs);
                CompositionContainer container = new CompositionContainer(catalog);
                // Fills the batch parts' imports from the catalog. When an import cannot be
                // satisfied, MEF throws a composition exception out of Compose.
                container.Compose(CompositionBatch);
            }
        }

        public void StatusQuery(TextWriter writer)
        {
            lock (_syncLock)
            {
            }
        }

        public void Dispose()
        {
        }
        #endregion
    }
}
