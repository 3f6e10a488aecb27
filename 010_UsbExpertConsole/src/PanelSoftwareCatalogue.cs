using System;
using System.Collections.Generic;
using System.IO;
using Weltezo.UsbExpert;

namespace UsbExpertConsole
{
    /// <summary>
    /// Some panels have checking capability, the idea here is to allow further checking against
    /// a catalogue of software levels to see if the panel software is outofdate
    /// 
    /// This code essentially peeks inside the software update file at start-up and works out which firmware version it corresponds
    /// to, so that this can later be compared against the panels 
    /// </summary>
    class PanelSoftwareCatalogue
    {
        public enum Age
        {
            Newer = 1,
            Same = 0,
            Older = -1,
        }

        // panel type and software 
        Dictionary<int, string> _software = new Dictionary<int, string>();

        // panel type and software file
        Dictionary<int, string> _softwareFile = new Dictionary<int, string>();

        /// <summary>
        /// Scans only the top level of the folder for .hex files; a missing folder leaves the
        /// catalogue empty. When two files report the same panel type, the one enumerated last
        /// wins.
        /// </summary>
        public void Find(string FilesPath)
        {
            DirectoryInfo files = new DirectoryInfo(FilesPath);
            if (files.Exists)
            {
                int Controller;
                String Version;

                foreach (FileInfo fi in files.GetFiles("*.hex"))
                {
                    // Files without both a type and a version are skipped.
                    if (ProcessFile(fi, out Controller, out Version))
                    {
                        _software[Controller] = Version;
                        _softwareFile[Controller] = fi.FullName;
                    }
                }
            }
        }

        /// <summary>
        /// Type comes from the first data byte at 0xF00000; version is the concatenation of every
        /// record in 0xF00020 up to 0xF00040, in file order.
        /// </summary>
        private bool ProcessFile(FileInfo file, out int panelType, out string version)
        {
            HexFileReader hfr = new HexFileReader();

            hfr.Open(file.FullName);

            panelType = 0;
            version = "";

            int ADDR;
            int HiAddr;
            byte[] Data;

            while (hfr.ReadLine(out ADDR, out HiAddr, out Data))
            {
                // TYPE
                if (ADDR == 0xF00000)
                {
                    panelType = Data[0];
                }
                //Software Update Version
                if ((ADDR >= 0xF00020) && (ADDR < 0xF00040))
                {
                    version += PanelBase.ProcessVersionString(Data);
                }
            }

            // A type of zero counts as not found, so panel type 0 can never be catalogued.
            if ((panelType > 0) && (version != ""))
                return true;
            else
                return false;
        }

        public string GetSoftwareUpdate(int panelType)
        {
            string file;
            if (_softwareFile.TryGetValue(panelType, out file))
                return file;
            // Callers must treat an empty string as no update file for that type.
            return ""; // not found
        }

        // compare version against version file
        public Age CheckVersion(int panelType, string version)
        {
            string softwareVersion;
            if (_software.TryGetValue(panelType, out softwareVersion))
            {
                // Any mismatch reports Older, even if the panel is ahead, since strings are not
                // ordered.
                if (softwareVersion == version)
                    return Age.Same;
                else
                    return Age.Older; // for now, we assume all software is backwards compatible
            }

            // Unknown panel types report Same, so they are never flagged as out of date.
            return Age.Same;
        }
    }
}
