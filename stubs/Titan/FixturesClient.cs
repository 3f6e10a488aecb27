// Stand-in for the Titan console's hub and fixture clients: the console they talk to is another
// program that cannot be had here. FixturesClient reads the fixture library from the text file
// fixtures.txt next to the program (one fixture a line: manufacturer;model, of which only the
// manufacturer is read); TitanHubClient holds nothing, since 005 only creates it.
using System;
using System.Collections.Generic;
using System.IO;

namespace Weltezo.Branolia.Titan
{
    public class TitanHubClient
    {
    }

    public class Fixture
    {
        private string manufacturer;

        public Fixture(string manufacturer)
        {
            this.manufacturer = manufacturer;
        }

        public string Manufacturer
        {
            get { return manufacturer; }
        }
    }

    public class FixturesClient
    {
        private string libraryPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fixtures.txt");

        /// <summary>
        /// The fixtures of the library file, read anew on each call; blank lines are skipped.
        /// </summary>
        public List<Fixture> Fixtures
        {
            get
            {
                List<Fixture> fixtures = new List<Fixture>();
                foreach (string line in File.ReadAllLines(libraryPath))
                {
                    if (line.Trim() == "")
                        continue;
                    fixtures.Add(new Fixture(line.Split(';')[0].Trim()));
                }
                return fixtures;
            }
        }

        /// <summary>
        /// Each manufacturer of the library once, sorted.
        /// </summary>
        public string[] GetFixtureManufacturers()
        {
            SortedSet<string> manufacturers = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Fixture fixture in Fixtures)
                manufacturers.Add(fixture.Manufacturer);
            string[] result = new string[manufacturers.Count];
            manufacturers.CopyTo(result);
            return result;
        }
    }
}
