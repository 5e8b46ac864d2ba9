using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvarex.Common.REST;
using Calvarex.Common.Utilities;
using Calvarex.ObdeNo.DaldaTix.MetaCache;

namespace Calvarex.ObdeNo.Win
{
	/// <summary>
	/// The service's metadata store, kept under the project root and kept in step with the
	/// fleet server: each sync reads the account's units and their vehicles and the server's
	/// base-station versions.
	/// </summary>
	public class WinMetaDataStore : MetaDataStore
	{
		private List<string> mServerSerials;

		public WinMetaDataStore(string user, string pass, bool testServer, string baseStationName)
			: base(Path.Combine(Calvarex.ObdeNo.Common.CalvarexApplication.ProjectRoot, "Meta"))
		{
			RestApi.Instance.SetCredentials(user, pass, testServer);
			RestApi.Instance.BaseStationName = baseStationName;
			mServerSerials = StoredSerials().ToList();
		}

		/// <summary>
		/// The units of the account as of the last sync (before the first, those stored here).
		/// </summary>
		public IEnumerable<string> GetSerials()
		{
			return mServerSerials;
		}

		public void SyncWithServer()
		{
			try
			{
				RestApi.Instance.GetBSSInfo();
				var devices = RestApi.Instance.GetDevices();
				foreach (var device in devices)
				{
					var vehicle = device.CurrentVehicle;
					Update(device.ESN, m =>
					{
						m.Tail = vehicle == null ? string.Empty : vehicle.Name;
						m.Make = vehicle?.Make;
						m.Model = vehicle?.Model;
						m.IconSVGPath = vehicle?.IconSVGPath;
					});
				}
				mServerSerials = devices.Select(d => d.ESN).ToList();
				Logger.Info("Metadata synchronised: {0} units.", mServerSerials.Count);
			}
			catch (Exception e)
			{
				Logger.ErrorEx("Metadata sync with the fleet server failed.", e);
				return;
			}
			OnVehicleMetaUpdated();
		}
	}
}
