/*
 * Reads a Hippotizer V3 DMX map and media map and turns them into active fixtures, with bank and
 * clip attributes and thumbnails, reporting through the parent FIDo. Start performs one Build and
 * then, if both map files exist, watches them so that any change triggers ReBuild. Build reads the
 * layers first, then the media library, and then reports the connected status; any exception ends
 * the build and its message is shown instead. Layers become fixtures numbered in map order, and
 * media entries become bank and clip attributes whose DMX values equal their indexes.
 */
using System;
using System.IO;
using Weltezo.AvoTalk;
using System.Xml;
using System.Xml.XPath;

namespace Weltezo.HippoPlugin
{
	class HippoServer3 : HippoServer
	{
		private FileSystemWatcher dmxMapWatch;
		private FileSystemWatcher mediaMapWatch;
		private readonly object rebuildLock = new object();

		/// <summary>
		/// The layer builder, the media builder and the watchers all use these two files, so they
		/// all read the same paths.
		/// </summary>
		FileInfo mediaMapFile = new FileInfo(Properties.Settings.Default.Hippo3MediaMap);
		FileInfo dmxMapFile = new FileInfo(Properties.Settings.Default.Hippo3DmxMap);
		
		public HippoServer3(FIDo parent) : base(parent) { }

		public override void Start()
		{
			base.Start();

			Build();

			StartFileWatch();
		}
		
		public void Build()
		{
			try
			{
				// If BuildLayers throws, BuildMediaLibrary and the connected status are skipped.
				// Fixtures added before the throw stay in place until the next ReBuild clears
				// them.
				BuildLayers();
				BuildMediaLibrary();
				_parent.NotifyHippoConnected();
			}
			catch (Exception e)
			{
				_parent.SetHippoStatus("Hippo Error: " + e.Message);
			}
		}

		/// <summary>
		/// Fixtures are cleared before rebuilding so that the re-read layers are not added a second
		/// time. This runs on the watcher's thread, and one save may raise several Changed events:
		/// the lock lets one rebuild run at a time.
		/// </summary>
		public void ReBuild()
		{
			lock (rebuildLock)
			{
				_parent.SetHippoStatus("Re-detecting layers");
				_parent.RemoveAllFixtures();
				Build();
			}
		}

		public void StartFileWatch()
		{
			// Watchers are created only when both files exist at start, so a map that appears
			// later is not watched by this instance.
			if (dmxMapFile.Exists && mediaMapFile.Exists)
			{
				// The filter is the file's own name, so only that file in its folder raises
				// events.
				dmxMapWatch = new FileSystemWatcher(dmxMapFile.DirectoryName, dmxMapFile.Name);
				dmxMapWatch.EnableRaisingEvents = true;
				dmxMapWatch.Changed += new FileSystemEventHandler(dmxMapWatch_Changed);
		
				mediaMapWatch = new FileSystemWatcher(mediaMapFile.DirectoryName, mediaMapFile.Name);
				mediaMapWatch.EnableRaisingEvents = true;
				mediaMapWatch.Changed += new FileSystemEventHandler(mediaMapWatch_Changed);
			}
		}

		void mediaMapWatch_Changed(object sender, FileSystemEventArgs e)
		{
			ReBuild();
		}

		void dmxMapWatch_Changed(object sender, FileSystemEventArgs e)
		{
			ReBuild();
		}
		
		public override string VersionName { get { return "V3"; } }
	
		#region Build Components

		private bool BuildLayers()
		{
			int artNetUniverse = 0;
			int numDMXChannels = 0;
			int layerCount = 0;
			string layerName = "";
			
			if (!dmxMapFile.Exists)
			{
				throw new ApplicationException("No dmx map file found!");
			}
			
			XmlDocument xmlDoc = new XmlDocument();
			// With no resolver, external entities or DTDs named in the map are not fetched.
			xmlDoc.XmlResolver = null;
			xmlDoc.Load(dmxMapFile.FullName);

			XmlNode txNode;
			XmlNode channelNode;
			string path;

			path = "/mapping/dmx[@protocol='artnet']";
			txNode = xmlDoc.SelectSingleNode(path);
			// A non-numeric universe leaves 0. If the Art-Net node or its attribute is missing,
			// the resulting exception reaches the catch in Build.
			int.TryParse(txNode.Attributes["universe"].Value, out artNetUniverse);

			channelNode = xmlDoc.SelectSingleNode(path + "/var[@name='Output1']");
			// Only mapped children become layers. Unmapped children, and children of an unknown
			// type, do not use up a layer number.
			if (channelNode.Attributes["mapped"].Value == "true")
			{
				foreach (XmlNode layerNode in channelNode.SelectNodes("var"))
				{
					if (layerNode.Attributes["mapped"].Value == "true")
					{
						// An unreadable length gives a fixture with 0 DMX channels rather than
						// skipping the layer.
						if(!int.TryParse(layerNode.Attributes["length"].Value, out numDMXChannels))
						{
							numDMXChannels = 0;
						}

						layerName = layerNode.Attributes["name"].Value;

						switch (layerNode.Attributes["type"].Value)
						{
							case "MasterLayer":
								// layerCount goes up only when a layer is created, so ids run in
								// order. For example, two Output1 layers and one Output2 layer get
								// ids 0, 1 and 2.
								CreateMasterLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
							case "MasterPan":
								CreateMasterPanLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
							case "Layer":
								CreateMediaLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
						}
					}
				}
			}

			// Output2 is handled exactly like Output1 and continues layerCount from it, so its
			// layers never reuse an id.
			channelNode = xmlDoc.SelectSingleNode(path + "/var[@name='Output2']");
			if (channelNode.Attributes["mapped"].Value == "true")
			{
				foreach (XmlNode layerNode in channelNode.SelectNodes("var"))
				{
					if (layerNode.Attributes["mapped"].Value == "true")
					{
						if (!int.TryParse(layerNode.Attributes["length"].Value, out numDMXChannels))
						{
							numDMXChannels = 0;
						}

						layerName = layerNode.Attributes["name"].Value;

						switch (layerNode.Attributes["type"].Value)
						{
							case "MasterLayer":
								CreateMasterLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
							case "MasterPan":
								CreateMasterPanLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
							case "Layer":
								CreateMediaLayer(layerName, artNetUniverse, numDMXChannels, layerCount++);
								break;
						}
					}
				}
			}

			return true;
		}

		
		
		private void BuildMediaLibrary()
		{
			if (!mediaMapFile.Exists)
			{
				throw new ApplicationException("No media map file found!");
			}

			int clipNumber;
			int bankId;
			int clipId;
			string mediaId;

			XPathDocument xmlDoc;
			XmlReaderSettings readerSettings = new XmlReaderSettings();
			// DTDs are parsed without a resolver, so internal declarations apply but external ones
			// are not loaded.
			readerSettings.DtdProcessing = DtdProcessing.Parse;
			readerSettings.XmlResolver = null;
			using (XmlReader reader = XmlReader.Create(mediaMapFile.FullName, readerSettings))
			{
				xmlDoc = new XPathDocument(reader);
			}
			XPathNavigator navigator = xmlDoc.CreateNavigator();

			// Select all entries sorted by their index
			XPathExpression selectPath = navigator.Compile("/DMXMediaMap/Entry");
			// A numeric sort on idx puts 2 before 10. It also puts each bank's clip 0, whose idx
			// is a multiple of 256, before that bank's other clips.
			selectPath.AddSort("@idx", XmlSortOrder.Ascending, XmlCaseOrder.None, "", XmlDataType.Number);

			foreach (XPathNavigator node in navigator.Select(selectPath))
			{
				if (int.TryParse(node.GetAttribute("idx", string.Empty), out clipNumber))
				{
					// idx packs bank and clip as bank*256 + clip, so idx 513 gives bank 2, clip 1.
					// Entries whose idx is not an integer are skipped.
					bankId = (clipNumber / 0x100);
					clipId = (clipNumber % 0x100);
					mediaId = node.GetAttribute("media", string.Empty);

					AddMedia(bankId, clipId, mediaId);
				}
			}
		}

		private void AddMedia(int bankIndex, int clipIndex, string mediaId)
		{
			string name;
			// Each media id is looked up as id.nfo and id.thumb.png in the configured media
			// folder.
			FileInfo nfo = new FileInfo(Path.Combine(Properties.Settings.Default.Hipp03MediaFolder, mediaId + ".nfo"));
			FileInfo thumb = new FileInfo(Path.Combine(Properties.Settings.Default.Hipp03MediaFolder, mediaId + ".thumb.png"));
			
			// Media with no .nfo file adds nothing, not even its bank.
			if(nfo.Exists)
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(nfo.FullName);

				XmlNode txNode = xmlDoc.SelectSingleNode("/MediaFileInfo/UserInfo/Info[@name='name']");
				name = txNode.Attributes["value"].Value;

				// The bank attribute is created only from clip 0 of a bank, and it uses clip 0's
				// thumbnail. A bank whose clip 0 has no .nfo gets clip attributes but no bank
				// attribute.
				if (clipIndex == 0)
				{
					// One DMX value, equal to the index, serves as both min and max. Names and
					// thumbnail keys are 1-based: bank 2, clip 1 gives "Bank 3" and swatch "3-2".
					// The indexes are cast to byte, so they pass unchanged only within 0–255.
					_parent.AddBankAttribute((byte)bankIndex, (byte)bankIndex, (byte)bankIndex, "Bank " + (bankIndex + 1), true);
					if(thumb.Exists)
					{
						_parent.AddThumbnail(DeviceId.LocalId, (bankIndex + 1).ToString(), thumb.FullName);
					}
				}
				_parent.AddClipAttribute((byte)clipIndex, (byte)bankIndex, (byte)clipIndex, (byte)clipIndex, name);
				if (thumb.Exists)
				{
					_parent.AddThumbnail(DeviceId.LocalId, (bankIndex + 1) + "-" + (clipIndex + 1), thumb.FullName);
				}
			}
		}

		#endregion

		#region Fixture Methods

		/// <summary>
		/// The three layer kinds differ only in the personality file, which is loaded from a
		/// Personalities folder under the current directory.
		/// </summary>
		private void CreateMasterLayer(string name, int artNetUniverse, int numDMXChannels, int LayerId)
		{
			FixtureId myId = new FixtureId(DeviceId.LocalId, (ushort)LayerId);

			_parent.AddNewFixture(myId, name, numDMXChannels);
			_parent.SetMyPersonality(myId, Path.Combine(System.Environment.CurrentDirectory,"Personalities", "Hippo3Master.d4a"));
		}

		private void CreateMasterPanLayer(string name, int artNetUniverse, int numDMXChannels, int LayerId)
		{
			FixtureId myId = new FixtureId(DeviceId.LocalId, (ushort)LayerId);

			_parent.AddNewFixture(myId, name, numDMXChannels);
			_parent.SetMyPersonality(myId, Path.Combine(System.Environment.CurrentDirectory,"Personalities", "Hippo3PanMaster.d4a"));
		}

		private void CreateMediaLayer(string name, int artNetUniverse, int numDMXChannels, int LayerId)
		{
			FixtureId myId = new FixtureId(DeviceId.LocalId, (ushort)LayerId);

			_parent.AddNewFixture(myId, name, numDMXChannels);
			_parent.SetMyPersonality(myId, Path.Combine(System.Environment.CurrentDirectory,"Personalities", "Hippo3Media.d4a"));
		}

		#endregion
	}
}
