/*
 * Reads the Hippotizer show settings file at startup and turns its enabled DMX device mappings
 * into fixtures on the console through the parent FIDo object. Start calls OpenXmlSettings, which
 * picks the stage or express file, records the model, and hands the preset and full mapping nodes
 * to their generators. Those generators read the setup attribute, choose a layout from the channel
 * count, and add fixtures with personality files from the Personalities folder under the current
 * directory. Full mode then reads the media map file to add bank and clip attributes and
 * thumbnails. Exceptions raised along this path end as a status message in Start.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Weltezo.AvoTalk;
using Weltezo.ActiveFixture;
using Properties = Weltezo.HippoPlugin.Properties;

namespace Weltezo.HippoPlugin;

internal class HippoServer2 : HippoServer
{
	public HippoServer2(FIDo parent) : base(parent)
	{
	}

	public override void Start()
	{
        base.Start();
        // The base start runs before the settings are read. A missing settings file gives a
        // not-detected status rather than an error. Any exception thrown further down is caught
        // here and shown as status text, including a missing mapping node, an unparsable setup
        // value or the rethrown media map error.
        try
        {
			if (OpenXmlSettings())
                _parent.NotifyHippoConnected();
            else
                _parent.SetHippoStatus("No hippotizer detected!");
        }
		catch (Exception e)
        {
            _parent.SetHippoStatus("Hippo Error: " + e.Message);
        }
	}

	public override string VersionName
	{
		get
		{
			return "V2";
		}
	}

	#region Xml
	/// <summary>
	/// Returns false only when neither settings file exists, and the stage file wins when both
	/// exist. Each mapping node is looked up by its desc attribute, and its generator runs only
	/// when enabled is exactly "yes". If no matching device node is found, SelectSingleNode gives
	/// null and the attribute read throws, which Start reports.
	/// </summary>
	private bool OpenXmlSettings()
	{
		XPathDocument xmlDoc;
		FileInfo stageFile   = new FileInfo(Properties.Settings.Default.HippoStageFile);
		FileInfo expressFile = new FileInfo(Properties.Settings.Default.HippoExpressFile);

        if (stageFile.Exists)
        {
            xmlDoc = new XPathDocument(stageFile.FullName);
            _hippoModel = HippotizerModels.Stage;
        }
        else if (expressFile.Exists)
        {
            xmlDoc = new XPathDocument(expressFile.FullName);
            _hippoModel = HippotizerModels.Express;
        }
        else
            return false;

        var xPathNavigator = xmlDoc.CreateNavigator();
        var selectNode     = xPathNavigator.SelectSingleNode("/show//mapping//device[@desc='DMX preset']");
        if (selectNode.GetAttribute("enabled", string.Empty) == "yes")
        {
            GeneratePresetMode(selectNode);
        }

        selectNode = xPathNavigator.SelectSingleNode("/show//mapping//device[@desc='DMX full']");
        if (selectNode.GetAttribute("enabled", string.Empty) == "yes")
        {
            GenerateFullMode(selectNode);
        }

        return true;
	}

    /// <summary>
    /// Gives a navigator on the /MediaMap root element, or null when the file is missing or has no
    /// such root. A malformed file raises XmlException, which the full mode generators catch.
    /// </summary>
    private XPathNavigator OpenXmlMediaMap()
    {
        XPathDocument xmlDoc;
        FileInfo      mediaMapFile = new FileInfo(Properties.Settings.Default.HippoMediaMapFile);
        if (mediaMapFile.Exists)
        {
            xmlDoc              = new XPathDocument(mediaMapFile.FullName);
            var xPathNavigator  = xmlDoc.CreateNavigator();
            var rootNode        = xPathNavigator.SelectSingleNode("/MediaMap");
            return rootNode;
        }
        return null;
    }
    #endregion Xml

	#region Preset Mode
	private void GeneratePresetMode(XPathNavigator XmlNode)
    {
        // The setup attribute is split on commas. Element 0 is passed on as the universe and
        // element 2 is parsed as the channel count. With fewer than three parts nothing is
        // created.
        var setup = XmlNode.GetAttribute("setup", string.Empty).Split(new char[] { ',' });
        if (setup.Length >= 3)
        {
            int numDMXChannels = int.Parse(setup[2]);
            // A 20 channel setup uses the dual preset personality and every other count uses the
            // single one; both are added as fixture 0 on the local device.
            switch (numDMXChannels)
            {
            case 20:
                this.GenerateDualPresetMode(XmlNode, setup[0], numDMXChannels);
                return;
            default:
                this.GenerateSinglePresetMode(XmlNode, setup[0], numDMXChannels);
                return;
            }
        }
    }

	private void GenerateSinglePresetMode(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels)
	{
        FixtureId myId = new FixtureId(DeviceId.LocalId, 0);
        // Add a new fixture to the console...
        _parent.AddNewFixture(myId, "Preset Mode", numDMXChannels);
        // Set the personality of the new fixture...
        _parent.SetMyPersonality(myId, Path.Combine(Environment.CurrentDirectory, "Personalities", "HippoPreset.d4a"));
	}

	private void GenerateDualPresetMode(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels)
	{
        FixtureId myId = new FixtureId(DeviceId.LocalId, 0);
        // Add a new fixture to the console...
        _parent.AddNewFixture(myId, "Preset Mode", numDMXChannels);
        // Set the personality of the new fixture...
        _parent.SetMyPersonality(myId, Path.Combine(Environment.CurrentDirectory, "Personalities", "HippoDualPreset.d4a"));
    }
    #endregion

    #region Full Mode
    private void GenerateFullMode(XPathNavigator XmlNode)
    {
        var setup = XmlNode.GetAttribute("setup", string.Empty).Split(new char[] { ',' });
        if (setup.Length >= 3)
        {
            int numDMXChannels = int.Parse(setup[2]);
            // Only three counts give fixtures, each matching a master of 55 channels plus media
            // layers of 50 channels: 55 + 4 times 50 = 255, 55 + 8 times 50 = 455, and 510 as two
            // blocks of 255. Any other count adds nothing.
            switch (numDMXChannels)
            {
            case 255:
                this.GenerateSingleMode(XmlNode: XmlNode, artNetUniverse: setup[0], numDMXChannels: numDMXChannels, layers: 4);
                return;
            case 455:
                this.GenerateSingleMode(XmlNode: XmlNode, artNetUniverse: setup[0], numDMXChannels: numDMXChannels, layers: 8);
                return;
            case 510:
                this.GenerateDualMode(XmlNode: XmlNode, artNetUniverse: setup[0], numDMXChannels: numDMXChannels, layers: 4);
                return;
            }
        }
    }

    private void GenerateSingleMode(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels, int layers)
    {
        // The master layer takes id 0 and the media layers take ids 1 up to layers, so with 4
        // layers the fixtures are 0 to 4.
        this.CreateMasterLayer(XmlNode, artNetUniverse, 55, 0);
        for (int i = 0; i < layers; i++)
        {
            this.CreateMediaLayer(XmlNode, artNetUniverse, 50, i + 1);
        }
        // Bank and clip data are read from the media map only after the layer fixtures exist. A
        // missing map leaves the fixtures in place and only sets a status, while a malformed one
        // is shown in a message box and rethrown for Start to report.
        try
        {
            var mediaMap = this.OpenXmlMediaMap();
            if (mediaMap != null)
            {
                this.UpdateBankAndClipAttributes(mediaMap, DeviceId.LocalId);
                return;
            }
            _parent.SetHippoStatus("Mediamap file not found!");
        }
        catch (XmlException e)
        {
            MessageBox.Show("An error was found in the Hippotizer mediamap file. " + e.Message, "Mediamap File Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            throw new ApplicationException("Error in mediamap file!", e);
        }
    }

	/// <summary>
	/// Runs the master and media layer sequence twice with the same arguments, then reads the media
	/// map in the same way as single mode.
	/// </summary>
	private void GenerateDualMode(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels, int layers)
	{
        this.CreateMasterLayer(XmlNode, artNetUniverse, 55, 0);
        for (int i = 0; i < layers; i++)
        {
            this.CreateMediaLayer(XmlNode, artNetUniverse, 50, i + 1);
        }
        this.CreateMasterLayer(XmlNode, artNetUniverse, 55, 0);
        for (int i = 0; i < layers; i++)
        {
            this.CreateMediaLayer(XmlNode, artNetUniverse, 50, i + 1);
        }
        try
        {
            var mediaMap = this.OpenXmlMediaMap();
            if (mediaMap != null)
            {
                this.UpdateBankAndClipAttributes(mediaMap, DeviceId.LocalId);
                return;
            }
            _parent.SetHippoStatus("Mediamap file not found!");
        }
        catch (XmlException e)
        {
            MessageBox.Show("An error was found in the Hippotizer mediamap file. " + e.Message, "Mediamap File Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            throw new ApplicationException("Error in mediamap file!", e);
        }
	}

    private void CreateMasterLayer(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels, int LayerId)
    {
        // The layer id becomes the second part of the fixture id, cast to ushort.
        FixtureId myId = new FixtureId(DeviceId.LocalId, (ushort)LayerId);
        // Add a new fixture to the console...
        _parent.AddNewFixture(myId, "Master Layer", numDMXChannels);
        // Set the personality of the new fixture...
        _parent.SetMyPersonality(myId, Path.Combine(Environment.CurrentDirectory, "Personalities", "HippoMaster.d4a"));
    }

    private void CreateMediaLayer(XPathNavigator XmlNode, string artNetUniverse, int numDMXChannels, int LayerId)
    {
        FixtureId myId = new FixtureId(DeviceId.LocalId, (ushort)LayerId);
        // Add a new fixture to the console...
        _parent.AddNewFixture(myId, "Media Layer", numDMXChannels);
        // Set the personality of the new fixture...
        _parent.SetMyPersonality(myId, Path.Combine(Environment.CurrentDirectory, "Personalities", "HippoMedia.d4a"));
    }

    /// <summary>
    /// Each group element under the map root becomes a bank attribute, and each media element
    /// inside it becomes a clip attribute of that bank. Indices and DMX values are cast to byte, so
    /// values above 255 wrap.
    /// </summary>
    private void UpdateBankAndClipAttributes(XPathNavigator XmlNode, DeviceId id)
    {
        int numGroups = int.Parse(XmlNode.GetAttribute("numgroup", string.Empty));
        int i = 0;
        int clipIndex = 1;
        int dmxValue  = 0;
        foreach (XPathNavigator groupNode in XmlNode.Select("group"))
        {
            // Bank DMX values spread the groups over 0 to 255 using integer division: with
            // numgroup 4 the banks get 0, 63, 127 and 191. With numgroup 0 and at least one group,
            // this division throws.
            dmxValue      = (i * 255) / numGroups;
            var attribute = groupNode.GetAttribute("id", string.Empty);
            string name   = groupNode.GetAttribute("name", string.Empty);
            int clipDivisor = int.Parse(XmlNode.GetAttribute("numgroup", string.Empty));

            _parent.AddBankAttribute((byte)i, (byte)dmxValue, (byte)dmxValue, name, true);
            // Clip numbering restarts at 1 for every group.
            clipIndex = 1;
            foreach (XPathNavigator mediaNode in groupNode.Select("media"))
            {
                dmxValue      = (clipIndex - 1) * 255 / clipDivisor;
                name          = mediaNode.GetAttribute("name", string.Empty);
                var filename  = mediaNode.GetAttribute("thumb", string.Empty);

                _parent.AddClipAttribute((byte)clipIndex, (byte)i, (byte)dmxValue, (byte)dmxValue, name);
                // Each clip's thumbnail is keyed by the group number and clip number joined by a
                // dash. The first clip of a group is also keyed by the group number alone, so
                // group index 0 gets the key "1".
                _parent.AddThumbnail(id, (i + 1) + "-" + (clipIndex + 1), filename);
                if (clipIndex == 1)
                    _parent.AddThumbnail(id, (i + 1).ToString(), filename);
                clipIndex++;
            }
            i++;
        }
    }
    #endregion Full Mode
}
