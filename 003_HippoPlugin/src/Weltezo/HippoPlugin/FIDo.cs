/*
 * Detects which Hippotizer media server is installed from the map files named in settings, builds
 * its layers as active fixtures, and announces them on the AvoTalk network. FIDo's constructor
 * starts a background thread that creates the matching HippoServer subclass and calls Start on it,
 * then opens the NetworkManager. The server subclass feeds fixtures, attributes and thumbnails
 * back through FIDo into the shared ActiveFixtures store, and status text goes on to MainForm.
 * Close sets a flag that the thread polls once a second, then joins it; the network manager is
 * closed on that thread as it exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Weltezo.AvoTalk;
using Weltezo.ActiveFixture;
using System.Xml.XPath;
using System.Threading;

namespace Weltezo.HippoPlugin
{
	class HippoServer
	{
		public enum HippotizerModels
		{
			Unknown = 0,
			Stage,
			Express,
		}

		protected FIDo _parent;
		protected HippotizerModels _hippoModel;

		public HippoServer(FIDo parent)
		{
			_parent = parent;
		}

        public virtual void Start()
        {
        }

		/// <summary>
		/// Chooses the server class from which map files exist. When both V3 maps exist the result
		/// is HippoServer3, even if older maps are also present. Otherwise a stage or express map
		/// together with the media map gives HippoServer2. Any other combination gives null, which
		/// means no server was found.
		/// </summary>
		public static Type Version
		{
			get
			{
				FileInfo hippoStageMap = new FileInfo(Properties.Settings.Default.HippoStageFile);
                FileInfo hipppoExpressMap = new FileInfo(Properties.Settings.Default.HippoExpressFile);
				FileInfo hippoMediaMap = new FileInfo(Properties.Settings.Default.HippoMediaMapFile);

				FileInfo hippo3MediaMap = new FileInfo(Properties.Settings.Default.Hippo3MediaMap);
				FileInfo hippo3DmxMap = new FileInfo(Properties.Settings.Default.Hippo3DmxMap);

				if (hippo3MediaMap.Exists && hippo3DmxMap.Exists)
				{
					return typeof(HippoServer3);
				}
				else if (hippoStageMap.Exists || hipppoExpressMap.Exists)
				{
					if (hippoMediaMap.Exists)
					{
						return typeof(HippoServer2);
					}
				}

				return null;
			}
		}

		public virtual string VersionName { get { return ""; } }
	}

	class FIDo : IFidoInterface, IFido
	{
		#region Variables

		private HippoServer HippoModule;
		private NetworkManager AvoNetworkManager;
		private ActiveFixtures MyFixtures;
		private MainForm mainForm;
		private bool closing = false;

		private Thread fidoThread;

		#endregion

		#region Fido

		public event EventHandler NewFixture;

		public FIDo(MainForm parent)
		{
			mainForm = parent;

			DeviceId.GenerateLocalId(@"MV", (byte)1);
			MyFixtures = new ActiveFixtures(this);

			// Detection and network setup run off the UI thread, so the constructor returns at
			// once.
			fidoThread = new Thread(this.StartupThread);
			fidoThread.Name = "Start Networking Thread";
			fidoThread.Start();
		}

        private void StartupThread()
        {
			if (HippoServer.Version != null)
			{
				// The chosen type must have a constructor that takes a FIDo. HippoModule is
				// assigned before Start, so AddNewFixture can read its VersionName during the
				// build.
				HippoModule = (HippoServer)Activator.CreateInstance(HippoServer.Version, new object[] { this });

				HippoModule.Start();
			}
			else
			{
                SetHippoStatus("No hippotizer detected!");
            }

            DeviceId id = DeviceId.LocalId;

			// If Close was requested during detection, the network manager is never created, and
			// the null check after the loop skips closing it.
			if (!closing)
			{
				string logPath = Path.Combine(System.Windows.Forms.Application.UserAppDataPath, "Logs", string.Format(@"AvoTalk{0:yyMMdd}", DateTime.Today) + @".log");

				AvoNetworkManager = new NetworkManager(this, id, "Green Hippo", "Hippotizer", "Hippo " + System.Environment.MachineName, true, true, Weltezo.AvoTalk.AvoTalkLib.AvoTalkType.Hippotizer, logPath);
				ActiveFixtureServer afcom = new ActiveFixtureServer(AvoNetworkManager);
				AvoNetworkManager.AddNewHandler(afcom);
			}

			// Because the flag is polled once a second, Close can wait up to about a second for
			// this thread to end.
			while(!closing)
			{
				Thread.Sleep(1000);
			}

			if (AvoNetworkManager != null)
			{
				AvoNetworkManager.Close();
			}
		}
		public void SetHippoStatus(string status)
		{
			mainForm.SetArkaosStatus(status);
		}

		#endregion

		#region IActiveFixture

		public ushort GetMyFixtureCount()
		{
			return (ushort)MyFixtures.Count();
		}

		public string GetMyFixtureName(FixtureId Fixture)
		{
			return MyFixtures.GetFixtureName(Fixture);
		}

		public ushort GetMyNumChannels(FixtureId Fixture)
		{
			return (ushort)MyFixtures.GetDMXChannelCount(Fixture);
		}

		public string GetMyPersonality(FixtureId Fixture)
		{
			return MyFixtures.GetPersonality(Fixture);
		}

		public string GetMyActiveFixtureSwatch(DeviceId device, string requestedId)
		{
			return MyFixtures.GetSwatch(device, requestedId);
		}

        public void RequestActiveFixtureSwatch(DeviceId device, string requestedId)
        {
        }

		public ushort SetMyDmxAddress(FixtureId fixtureId, ushort dmxAddress)
		{
			return (ushort)MyFixtures.SetDMXAddress(fixtureId, dmxAddress);
		}

		public void AddNewFixture(FixtureId fixtureId, string name, int numChannels)
		{
			MyFixtures.Add(fixtureId, name, numChannels);
			OnFixtureChanged();
			// Runs once per added layer, so the count grows as the build proceeds; after the
			// second layer it reads "Hippo V3 Connected: 2 layers detected, setting up media...".
			SetHippoStatus("Hippo " + HippoModule.VersionName + " Connected: " + MyFixtures.Count().ToString() + " layers detected, setting up media...");
		}

		public void AddBankAttribute(byte id, byte minDmx, byte maxDmx, string name, bool hasSwatch)
		{
            MyFixtures.AddBankAttributeToPersonalities(id, minDmx, maxDmx, name, hasSwatch);
		}

		internal void AddClipAttribute(byte id, byte bankId, byte minDmx, byte maxDmx, string name)
		{
			MyFixtures.AddClipAttributeToPersonalities(id, bankId, minDmx, maxDmx, name);
		}

		#endregion

		#region internal

		internal void SetMyPersonality(FixtureId myId, string personalityFile)
		{
			MyFixtures.SetPersonalityFile(myId, personalityFile);
		}

		internal void AddThumbnail(DeviceId device, string swatchId, byte[] thumbnailBuffer)
		{
			MyFixtures.AddSwatch(device, swatchId, thumbnailBuffer);
		}

		internal void AddThumbnail(DeviceId device, string swatchId, string filename)
		{
			MyFixtures.AddSwatch(device, swatchId, filename);
		}

		internal void OnFixtureChanged()
		{
			if (NewFixture != null)
				NewFixture(this, null);
		}

		internal void RemoveAllFixtures()
		{
			// Reads the local id from AvoNetworkManager, so this depends on the startup thread
			// having already created the network manager.
			MyFixtures.RemoveAll(AvoNetworkManager.MyId);
		}
		public void Close()
		{
			closing = true;
			// Blocks the caller until the startup thread has left its wait loop and closed the
			// network manager.
			fidoThread.Join();
		}

		#endregion

		#region IFidoInterface Members

		public void NotifyHippoConnected()
		{
			SetHippoStatus("Hippo " + HippoModule.VersionName + " Connected: " + MyFixtures.Count().ToString() + " layers detected.");
		}

		public void NotifyConsoleConnected()
		{
			string consoles = "";
			foreach (AvoTalkDevice device in AvoNetworkManager.Devices)
			{
				// Each console name gets a trailing comma, so consoles A and B give "AvoTalk
				// connected to A, B, ". An empty string means no console is on the network.
				if (device.Type == AvoTalkLib.AvoTalkType.Console) consoles += device.Name + ", ";
			}
			if (consoles != "") mainForm.SetAvoTalkStatus("AvoTalk connected to " + consoles);
			else mainForm.SetAvoTalkStatus("No AvoTalk connections!");
		}

		public void NotifyConsoleDisconnected()
		{
			// The whole status is rebuilt from the current device list, so a disconnect is handled
			// the same way as a connect.
			NotifyConsoleConnected();
		}
		#endregion

		internal void GenerateFixtureInformation()
		{

		}

		public List<FixtureId> GetMyFixtureIds()
		{
			return MyFixtures.GetFixtureIds();
		}

		public ushort GetMyDmxUniverse(FixtureId FixtureID)
		{
			return (ushort)MyFixtures.GetDmxUniverse(FixtureID);
		}

		public ushort GetMyDmxAddress(FixtureId FixtureID)
		{
			return (ushort)MyFixtures.GetDMXAddress(FixtureID);
		}
	}
}
