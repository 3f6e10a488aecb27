using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Weltezo.UsbExpert
{
    /// <summary>
    /// Locates and identifies firmware files for panels.
    /// </summary>
    public class PanelSoftwareCatalogue
    {
		/// <summary>
		/// Contains software information.
		/// </summary>
		public class SoftwareInformation
		{
			/// <summary>
			/// Defines what file the software is in.
			/// </summary>
			public string Filename;

			/// <summary>
			/// Describes what version of software the file contains.
			/// </summary>
			public string Version;

			/// <summary>
			/// What specific panel the software is for, zero if indiscriminate.
			/// </summary>
			public int PanelPid;

			/// <summary>
			/// What type of panel the software is for.
			/// </summary>
			public int PanelType;

			/// <summary>
			/// Sets defaults to the structure.
			/// </summary>
			public SoftwareInformation()
			{
				Filename = string.Empty;
				Version = string.Empty;
			}

		}

        /// <summary>
        /// Describes whether an installed panel has software older than we are and require an update.
        /// </summary>
        public enum Age
        {
            /// <summary>
            /// There is a newer version of software for this panel.
            /// </summary>
            Newer = 1,

            /// <summary>
            /// Equal age, software is the same.
            /// </summary>
            Same = 0,

            /// <summary>
            /// Older, needs an update.
            /// </summary>
            Older = -1,

            /// <summary>
            /// We can't tell, possibly because it is not newly formatted or is an old page.
            /// </summary>
            Unknown = -1 & 0xFF,

            /// <summary>
            /// The names the console uses: Old for Older, and Invalid, Missing and NotFound for
            /// Unknown.
            /// </summary>
            Old = Older,
            Invalid = Unknown,
            Missing = Unknown,
            NotFound = Unknown,
        }


		/// <summary>
		/// Type indexed software paths.
		/// </summary>
		private Dictionary<int, SoftwareInformation> _baseSlots = new Dictionary<int, SoftwareInformation>();

		/// <summary>
		/// PID indexed software paths.
		/// </summary>
		private Dictionary<int, SoftwareInformation> _targetSlots = new Dictionary<int, SoftwareInformation>();

		/// <summary>
		/// Finds files for updating with and stores their paths for quick access later.
		/// </summary>
		/// <param name="FilesPath"></param>
		public void Find(string FilesPath)
		{
			// Find files and figure out if they contain panel software.
			DirectoryInfo flashFiles = new DirectoryInfo(FilesPath);

		    // A missing folder is skipped quietly, but encrypted files are still looked for below.
		    if (flashFiles.Exists)
		    {
		        foreach (FileInfo fileInfo in flashFiles.GetFiles("*.hex"))
		        {
		            int panelType;
		            string fileVersion;
		            int panelPid;

		            if (CheckFile(fileInfo, out panelType, out fileVersion, out panelPid))
		            {
		                SoftwareInformation _tmp = new SoftwareInformation();

		                _tmp.Filename = fileInfo.FullName;
		                _tmp.Version = fileVersion;
		                _tmp.PanelPid = panelPid;
		                _tmp.PanelType = panelType;

		                // A PID of zero marks software for any panel of the type. If two files
		                // claim the same key, the one listed later replaces the earlier one.
		                if (panelPid == 0)
		                    _baseSlots[panelType] = _tmp; // Generic
		                else
		                    _targetSlots[panelPid] = _tmp; // Specific
		            }
		        }
		    }

		    // Find and check encrypted software
		    FindEncryptedSoftware(FilesPath);
		}

        /// <summary>
        /// Finds software update files that match our panels and returns associated info.
        /// </summary>
        /// <param name="filesPath"></param>
        protected void FindEncryptedSoftware(string filesPath)
        {
            DirectoryInfo encFiles = new DirectoryInfo(filesPath);

            if (encFiles.Exists)
            {
                foreach (FileInfo fileInfo in encFiles.GetFiles("*.enc"))
                {
                    int panelType;
                    string fileVersion;
                    int panelPid;

                    if (CheckEncryptedFile(fileInfo, out panelType, out fileVersion, out panelPid))
                    {
                        SoftwareInformation _tmp = new SoftwareInformation();

                        _tmp.Filename = fileInfo.FullName;
                        _tmp.Version = fileVersion;
                        _tmp.PanelPid = panelPid;
                        _tmp.PanelType = panelType;

                        // An encrypted file is kept unless the slot already holds software with a
                        // later date. Unknown or unparsable versions still replace the slot.
                        if (CheckVersion(panelPid, panelType, _tmp.Version) != Age.Older)
                        {
                            if (panelPid == 0)
                                _baseSlots[panelType] = _tmp; // Generic
                            else
                                _targetSlots[panelPid] = _tmp; // Specific
                        }

                    }
                }
            }
        }

		/// <summary>
		/// Checks a file to see if it contains panel software and returns the panel type and version it.
		/// </summary>
		/// <param name="fileInfo"></param>
		/// <param name="panelType"></param>
		/// <param name="fileVersion"></param>
		/// <param name="panelPid"></param>
		private bool CheckFile(FileInfo fileInfo, out int panelType, out string fileVersion, out int panelPid)
		{
			HexSoftwareReader reader = new HexSoftwareReader();

			reader.Open(fileInfo.FullName);

			panelType = 0;
			panelPid = 0;
			fileVersion = "";

			int address;
			int bytecount;
			byte[] readBytes;

			while (reader.ReadLine(out address, out bytecount, out readBytes))
			{
				// These fixed addresses in the hex image hold the panel type, the target PID and
				// the version text.
				const int pidAddress = 0xF00010;

				const int versionStartRow = 0xF00020;
				const int versionEndRow = 0xF0003F;

				const int panelTypeAddress = 0xF00000;

				// Get first byte of panel type.
				if (address == panelTypeAddress)
					panelType = readBytes[0];

				// Get first two bytes of target PID.
				if (address == pidAddress)
					panelPid = (readBytes[0] << 8) + readBytes[1];

				// Get version string.
				if (address >= versionStartRow && address < (versionEndRow + 1))
				{
					fileVersion += ProcessVersionString(readBytes);
				}
			}

			// A file counts only if it has a non-zero panel type and some version text.
			return (panelType > 0 && fileVersion != "");
		}

        /// <summary>
        /// Checks a file to see if it contains panel software and returns the panel type and version it.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <param name="panelType"></param>
        /// <param name="fileVersion"></param>
        /// <param name="panelPid"></param>
        private bool CheckEncryptedFile(FileInfo fileInfo, out int panelType, out string fileVersion, out int panelPid)
        {
            EncryptedSoftwareReader reader = new EncryptedSoftwareReader();

            reader.Open(fileInfo.FullName);

            // Encrypted files carry no panel type, so a PID of zero makes the file be rejected.
            panelType = 0;
            panelPid = reader.TargetPid;
            fileVersion = reader.SoftwareVersion;

            return (panelPid > 0 && fileVersion != "");
        }

        /// <summary>
        /// Cleans up the version characters as we read them into a string.
        /// </summary>
        /// <param name="VersionData"></param>
        /// <returns></returns>
        public static string ProcessVersionString(byte[] VersionData)
        {
            UTF7Encoding encoding = new UTF7Encoding();

            for (int i = 0; i < VersionData.Length; i++)
            {
                // Changes the caller's array in place, replacing NUL bytes with spaces so that
                // padding doesn't end up as NULs in the version string.
                if (VersionData[i] == '\0')
                    VersionData[i] = (byte)' ';
            }

            return encoding.GetString(VersionData);
        }

		/// <summary>
		/// Finds a software slot from our paths
		/// </summary>
		/// <param name="panelPid"></param>
		/// <param name="panelType"></param>
		public SoftwareInformation GetSoftwareUpdate(int panelPid, int panelType)
		{
			SoftwareInformation _software = null;

			// Check for a specific software for this serial number.
			if (!_targetSlots.TryGetValue(panelPid, out _software))
				// No specific software, try generic for this panel type.
				_baseSlots.TryGetValue(panelType, out _software);

			return _software;
		}

        /// <summary>
        /// Compares the panel being upgraded with the software we have for it.
        /// </summary>
        /// <param name="panelPid"></param>
        /// <param name="panelType"></param>
        /// <param name="version"></param>
        public Age CheckVersion(int panelPid, int panelType, string version)
        {
            SoftwareInformation _panelinfo = GetSoftwareUpdate(panelPid, panelType);

            // An empty installed version can't be dated.
            if (string.IsNullOrEmpty(version))
                return Age.Unknown;

            if(_panelinfo != null)
            {
                // A version longer than 20 characters is cut to 11 for the installed side but to
                // 20 for the catalogue side. Only the date part is compared, so any time of day is
                // ignored.
                string _cleanedCurrent = (version.Length > 20) ? version.Substring(0, 11) : version;
                string _cleanedNew = (_panelinfo.Version.Length > 20) ? _panelinfo.Version.Substring(0, 20) : _panelinfo.Version; 

                System.DateTime _currentDate;
                System.DateTime _newDate;

                // Parsing uses the current culture, so the same string can give different dates on
                // different machines.
                if(System.DateTime.TryParse(_cleanedCurrent, out _currentDate) && System.DateTime.TryParse(_cleanedNew, out _newDate))
                {
                    if (_currentDate.Date == _newDate.Date)
                        return Age.Same;
                    else if (_currentDate.Date < _newDate.Date)
                        return Age.Older;
                    else
                        return Age.Newer;
                }   
            }

            return Age.Unknown ;// We don't know, probably not a recognised format ie. pre 2014.
        }
    }
}
