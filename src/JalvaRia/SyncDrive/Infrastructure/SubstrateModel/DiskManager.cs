using System;
using System.IO;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Infrastructure.SubstrateModel
{
		public class DiskManager : IFeatureManager
		{
			private string driveFolderUnderAppData;

			public string DriveFolderUnderAppData {
				get { return driveFolderUnderAppData; }
				private set { driveFolderUnderAppData = value; }
			}

			#region IFeatureManager Members

			public string Title
			{
				get { return "DiskManager"; }
			}

			public void Initialize(IObservable<IFeatureEvent> observable, IObserver<IFeatureEvent> observer)
			{
			}

			public void StatusQuery(TextWriter writer)
			{
			}

			#endregion

			#region IDisposable Members

			public void Dispose()
			{
			}

			#endregion

			public void CreateVDrive(string path)
			{
				DriveFolderUnderAppData = path;

				DirectoryInfo dirInfo = new DirectoryInfo(DriveFolderUnderAppData);
				if (!dirInfo.Exists)
					dirInfo.Create();
			}

			/// <summary>
			/// Remove file when Partial download gets removed
			/// </summary>
			/// <param name="pathTofile"></param>
			public void RemovePartialDownload(string pathTofile)
			{
				// If pathTofile is not empty or null then only its actually a file
				if (!string.IsNullOrEmpty(pathTofile))
				{
					File.Delete(pathTofile);
				}
			}
		}
	
}
