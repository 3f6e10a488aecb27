/*
 * Keeps a registry of active fixtures, keyed by the string form of their FixtureId, plus a
 * per-device table that maps swatch IDs to thumbnail file paths. Every per-fixture call goes
 * through GetFixture, which caches the last fixture found, so Remove and RemoveAll must clear that
 * cache. Getters return a neutral value (null, "", 0 or false) for an unknown fixture, and
 * SetDMXAddress returns 0 on success and 1 when no fixture matches. The attribute methods forward
 * to the fixture's ActivePersonality, whose XML must already be loaded, for example through
 * SetPersonalityFile or SetPersonalityString. Swatch misses are passed to the IFido parent when
 * one is set.
 */
using System;
using System.Collections.Generic;
using Weltezo.AvoTalk;
using System.IO;

namespace Weltezo.ActiveFixture
{
    public class ActiveFixtures
    {
        /// <summary>
        /// Keyed by ID.ToString(), so two IDs with the same string form share one entry;
        /// GetFixture, Add and Remove all build the key the same way.
        /// </summary>
        Dictionary<String, ActiveFixture> Fixtures = new Dictionary<String, ActiveFixture>();
        Dictionary<int, String> DeskIDAssignment = new Dictionary<int, String>();
        /// <summary>
        /// Outer key is device.ToString(), and the inner map goes from swatch ID to thumbnail file
        /// path; AddSwatch fills it and GetSwatch reads it.
        /// </summary>
        Dictionary<String, Dictionary<String, String>> Swatches = new Dictionary<String, Dictionary<String, String>>();

        private IFido Fido;
        /// <summary>
        /// Single-entry cache for GetFixture. Remove and RemoveAll reset it so that a removed
        /// fixture is not returned again.
        /// </summary>
        private ActiveFixture LastActiveFixtureLookup;

        public ActiveFixtures()
        {
        }

        public ActiveFixtures(IFido Parent)
        {
            Fido = Parent;
        }

        ~ActiveFixtures()
        {
        }

        /// <summary>
        /// Allows the parent to be attached after parameterless construction; until then GetSwatch
        /// cannot request missing swatches.
        /// </summary>
        public void SetFido(IFido Parent)
        {
            Fido = Parent;
        }

        // Get methods

        public ActiveFixture GetFixture(FixtureId ID)
        {
            // The cache is checked with == before the dictionary lookup. Only a successful
            // dictionary hit replaces the cache; a miss leaves it as it was.
            if (LastActiveFixtureLookup != null && LastActiveFixtureLookup.ID == ID)
            {
                return LastActiveFixtureLookup;
            }

            if (Fixtures.ContainsKey(ID.ToString()))
            {
				LastActiveFixtureLookup = Fixtures[ID.ToString()];
				return LastActiveFixtureLookup;
            }

            return null;
        }

        public String GetPersonality(FixtureId ID)
        {
            // Returns "" rather than null when the fixture is unknown or has no personality;
            // otherwise returns the whole personality document from SaveXml.
            String pers = "";

            ActiveFixture AF = GetFixture(ID);
            if (AF != null && AF.Personality != null)
            {
                pers = AF.Personality.SaveXml();
            }

            return pers;
        }

        public String GetFixtureName(FixtureId ID)
        {
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                return AF.Name;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The bool separates an unknown fixture (false) from a known fixture whose manufacturer is
        /// null (true with a null value).
        /// </summary>
        public Boolean GetFixtureManufacturer(FixtureId ID, out String Manufacturer)
        {
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                Manufacturer = AF.Manufacturer;
                return true;
            }
            else
            {
                Manufacturer = null;
                return false;
            }
        }

        public int GetDMXChannelCount(FixtureId ID)
        {
            // Returns 0 for an unknown fixture, which cannot be told apart from a fixture with
            // zero channels; the universe and address getters below follow the same rule.
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                return AF.DmxChannels;
            }
            else
            {
                return 0;
            }
        }

        public int GetDmxUniverse(FixtureId ID)
        {
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                return AF.DmxUniverse;
            }
            else
            {
                return 0;
            }
        }

        public int GetDMXAddress(FixtureId ID)
        {
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                return AF.DMXAddress;
            }
            else
            {
                return 0;
            }
        }

        // Set methods

        public int SetDMXAddress(FixtureId ID, int DmxAddress)
        {
            // Returns 0 after updating and 1 when no fixture matches; this overload leaves the
            // universe unchanged.
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                AF.DMXAddress = DmxAddress;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public int SetDMXAddress(FixtureId ID, int DmxUniverse, int DmxAddress)
        {
            ActiveFixture AF = GetFixture(ID);
            if (AF != null)
            {
                AF.DmxUniverse = DmxUniverse;
                AF.DMXAddress = DmxAddress;
                return 0;
            }
            else
            {
                return 1;
            }
        }

        public void SetPersonalityFile(FixtureId myId, String personalityFile)
        {
            ActiveFixture AF = GetFixture(myId);
            if (AF != null)
            {
                // A fresh personality replaces the old one, so banks and clips added earlier are
                // dropped and clip and object numbering restarts at 1. If loading throws, the
                // fixture keeps the new personality without a document.
                AF.Personality = new ActivePersonality();
                AF.Personality.LoadXml(personalityFile);
            }
        }

        public void SetPersonalityString(FixtureId myId, String personalityXml)
        {
            ActiveFixture AF = GetFixture(myId);
            if (AF != null)
            {
                AF.Personality = new ActivePersonality();
                AF.Personality.LoadXmlString(personalityXml);
            }
        }

        public void AddBankAttributeToPersonalities(byte id, byte minDmx, byte maxDmx, String name, bool hasSwatch)
        {
            ActiveFixture fixture;
            // Applies to every registered fixture in dictionary order. Each fixture's personality
            // must have its XML loaded, because the call queries that XML.
            foreach(KeyValuePair<String, ActiveFixture> pair in Fixtures)
            {
                fixture = pair.Value;
                fixture.Personality.AddBankToPersonality(id, minDmx, maxDmx, name, hasSwatch);
            }
        }

        public void AddBankAttributeToPersonality(FixtureId fixtureId, byte swatchId, byte minDmx, byte maxDmx, String name, bool hasSwatch)
        {
            // Precondition: the fixture is registered and has a loaded personality, because the
            // result of GetFixture is dereferenced directly. The bank becomes Function ID swatchId
            // + 1.
            GetFixture(fixtureId).Personality.AddBankToPersonality(swatchId, minDmx, maxDmx, name, hasSwatch);
        }

        public void AddClipAttributeToPersonalities(byte id, byte bankId, byte minDmx, byte maxDmx, String name)
        {
            ActiveFixture fixture;
            foreach (KeyValuePair<String, ActiveFixture> pair in Fixtures)
            {
                fixture = pair.Value;
                // Each personality numbers clips with its own counter, so two fixtures can give
                // different IDs to the same clip if their earlier additions differ.
                fixture.Personality.AddClipToPersonality(id, bankId, minDmx, maxDmx, name);
            }
        }

        public void AddClipAttributeToPersonality(FixtureId fixtureId, byte swatchId, byte bankId, byte minDmx, byte maxDmx, String name)
        {
            // Same precondition as AddBankAttributeToPersonality; the bank's condition must
            // already exist for this clip's ID to be recorded in it.
            GetFixture(fixtureId).Personality.AddClipToPersonality(swatchId, bankId, minDmx, maxDmx, name);
        }

        public void AddObjectFolderAttributeToPersonality(FixtureId fixtureId, byte swatchId, byte minDmx, byte maxDmx, String name, bool hasSwatch)
        {
            GetFixture(fixtureId).Personality.AddObjectFolderToPersonality(swatchId, minDmx, maxDmx, name, hasSwatch);
        }

        public void AddObjectAttributeToPersonality(FixtureId fixtureId, byte swatchId, byte bankId, byte minDmx, byte maxDmx, String name)
        {
            GetFixture(fixtureId).Personality.AddObjectToPersonality(swatchId, bankId, minDmx, maxDmx, name);
        }

        public void AddSwatch(DeviceId device, String swatchID, String filename)
        {
            // Creates the device's table the first time that device is seen.
            if (!Swatches.ContainsKey(device.ToString()))
            {
                Dictionary<String, String> deviceSwatches = new Dictionary<String, String>();
                Swatches.Add(device.ToString(), deviceSwatches);
            }
            // For a duplicate swatch ID, the first filename is kept and later ones are ignored.
            if (!Swatches[device.ToString()].ContainsKey(swatchID))
            {
                Swatches[device.ToString()].Add(swatchID, filename);
            }
        }

        public void AddSwatch(DeviceId device, String swatchID, byte[] thumbnailBuffer)
        {
            // Thumbnails go in a "Thumbnails" folder under the current working directory, which is
            // created on demand.
            if(!Directory.Exists(Environment.CurrentDirectory + "\\Thumbnails"))
            {
                Directory.CreateDirectory(Environment.CurrentDirectory + "\\Thumbnails");
            }

            String file = Environment.CurrentDirectory + "\\Thumbnails\\" + swatchID + ".jpg";
            String thumbnailFolder = Path.GetFullPath(Environment.CurrentDirectory + "\\Thumbnails");
            // The trailing separator stops the prefix test from accepting a sibling folder such as
            // "Thumbnails2".
            if (!thumbnailFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                thumbnailFolder += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves ".." segments, so a swatch ID whose path leaves the thumbnail
            // folder throws ArgumentException before any file is written. The comparison ignores
            // case.
            if (!Path.GetFullPath(file).StartsWith(thumbnailFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Swatch ID does not name a file in the thumbnail folder.", "swatchID");
            }
            // FileMode.Create overwrites an existing thumbnail. A repeated ID maps to the same
            // path, so the stored path now points at the new image even though the mapping is not
            // replaced.
            BinaryWriter writer = new BinaryWriter(File.Open(file, FileMode.Create));
            writer.Write(thumbnailBuffer);
			writer.Flush();
            writer.Close();
            AddSwatch(device, swatchID, file);
        }

        public String GetSwatch(DeviceId Device, String SwatchID)
        {
            // A null or empty swatch ID returns null without consulting Fido.
            if (!String.IsNullOrEmpty(SwatchID))
            {
                if (Swatches.ContainsKey(Device.ToString()) && (Swatches[Device.ToString()].ContainsKey(SwatchID)))
                {
                    return Swatches[Device.ToString()][SwatchID];
                }
                else
                {
                    // On a miss, Fido is asked for the swatch. The second lookup succeeds only if
                    // that request has added the entry, for example through AddSwatch, before it
                    // returns; otherwise the result is null.
                    if (Fido != null)
                    {
                        Fido.RequestActiveFixtureSwatch(Device, SwatchID);
                    }

                    if (Swatches.ContainsKey(Device.ToString()) && (Swatches[Device.ToString()].ContainsKey(SwatchID)))
                    {
                        return Swatches[Device.ToString()][SwatchID];
                    }
                }
            }

            return null;
        }

        public int RemoveAllSwatches()
        {
            // Only the in-memory map is cleared; thumbnail files on disk remain. Returns 0 in
            // every case.
            Swatches.Clear();
            return 0;
        }

        // Main methods
        public void Add(FixtureId ID, String Name, int DMXChannels)
        {

            // A duplicate ID is ignored, and the existing fixture keeps its name and channel
            // count. Universe, address and personality are left to the setters.
            if (!Fixtures.ContainsKey(ID.ToString()))
            {
                ActiveFixture AF = new ActiveFixture(ID);
                AF.Name = Name;
                AF.DmxChannels = DMXChannels;

                Fixtures.Add(ID.ToString(), AF);
            }
        }

        public void Remove(FixtureId ID)
        {
            if (Fixtures.ContainsKey(ID.ToString()))
            {
                // Compares by reference so the cache is cleared only when it holds the fixture
                // being removed.
                if (LastActiveFixtureLookup == Fixtures[ID.ToString()])
                {
                    LastActiveFixtureLookup = null;
                }

                Fixtures.Remove(ID.ToString());
            }
        }

        public int RemoveAll(DeviceId DeviceID)
        {
            // DeviceID is not consulted, so every fixture is removed; swatches are untouched.
            Fixtures.Clear();
            LastActiveFixtureLookup = null;
            return 0;
        }

        public int Count()
        {
            return Fixtures.Count;
        }

        public List<FixtureId> GetFixtureIds()
        {
            // Builds a new list on each call in dictionary enumeration order, so the caller may
            // modify it freely.
            List<FixtureId> results = new List<FixtureId>();
            foreach (var fixture in Fixtures)
            {
                results.Add(fixture.Value.ID);
            }
            return results;
        }
    }
}
